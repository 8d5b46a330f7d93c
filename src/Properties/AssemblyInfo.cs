using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: AssemblyVersion("0.134.0.0")]
[assembly: InternalsVisibleTo("AssAI.Tests")]
