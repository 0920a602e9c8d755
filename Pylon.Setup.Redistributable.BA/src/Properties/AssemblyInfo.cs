using System.Reflection;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Pylon.Setup.Redistributable.BA;

[assembly: AssemblyTitle("Pylon.Setup.Redistributable.BA")]
[assembly: BootstrapperApplication(typeof(PylonBootstrapperApplication))]
