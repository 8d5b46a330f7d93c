using System.Reflection;

[assembly: AssemblyVersion("0.134.0.0")]
