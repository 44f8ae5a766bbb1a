// The device is Unicode-only: every DllImport in this assembly passes UTF-16 strings.
[module: System.Runtime.InteropServices.DefaultCharSet(System.Runtime.InteropServices.CharSet.Unicode)]
