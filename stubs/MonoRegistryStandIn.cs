// Stand-in for two values of the Windows host's registry, for runs under Mono (whose registry is an empty file store).
// It writes HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, taken from this machine's identity (/etc/machine-id),
// and HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\Release, the release value of .NET Framework 4.8.
// Nothing else of Windows is imitated. Build and run: mcs -out:/tmp/registry.exe stubs/MonoRegistryStandIn.cs && mono /tmp/registry.exe
using System;
using System.IO;
using Microsoft.Win32;

static class MonoRegistryStandIn
{
    static int Main()
    {
        var machine = new Guid(File.ReadAllText("/etc/machine-id").Trim()).ToString("D");
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography")) key.SetValue("MachineGuid", machine);
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) key.SetValue("Release", 528040, RegistryValueKind.DWord);
        Console.WriteLine("Mono registry: MachineGuid " + machine + ", .NET Framework release 528040");
        return 0;
    }
}
