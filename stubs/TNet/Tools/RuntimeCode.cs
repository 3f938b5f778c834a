// Stand-in for the networking library's RuntimeCode: compiles a mod's C# source files into an assembly while the game runs.
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace TNet
{
/// <summary>
/// Runtime compilation of mod sources against every assembly the game has loaded.
/// </summary>

static public class RuntimeCode
{
	/// <summary>
	/// Set while mod code is being compiled and loaded, so assembly-load checks let it through.
	/// </summary>

	static public bool isExecuting = false;

	/// <summary>
	/// The compiler's messages from the last Add (null when there were none).
	/// </summary>

	static public string error;

	/// <summary>
	/// Compile the sources into an in-memory assembly, add it to the type searches and return it;
	/// null if compilation failed (error holds why).
	/// </summary>

	static public Assembly Add (string[] sources)
	{
		bool was = isExecuting;
		isExecuting = true;

		try
		{
			CompilerParameters param = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
			var names = new System.Collections.Generic.HashSet<string>();

			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				if (a.IsDynamic || string.IsNullOrEmpty(a.Location) || !names.Add(a.GetName().Name)) continue;
				param.ReferencedAssemblies.Add(a.Location);
			}

			CompilerResults res;
			using (CSharpCodeProvider provider = new CSharpCodeProvider()) res = provider.CompileAssemblyFromSource(param, sources);
			StringBuilder sb = new StringBuilder();
			foreach (CompilerError e in res.Errors) sb.AppendLine(e.ToString());
			error = (sb.Length != 0) ? sb.ToString() : null;
			if (res.Errors.HasErrors) return null;

			Assembly asm = res.CompiledAssembly;
			asm.AddAssembly();
			return asm;
		}
		finally { isExecuting = was; }
	}
}
}
