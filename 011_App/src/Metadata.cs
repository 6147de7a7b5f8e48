using System.Reflection;

[assembly: AssemblyCompany("Zenrora")]
[assembly: AssemblyTrademark("© Zenrora 2023")]
[assembly: AssemblyVersion("13.3.1.22098")]
[assembly: AssemblyFileVersion("13.3.1.22098")]
