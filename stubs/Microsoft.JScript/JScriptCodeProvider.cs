// Stand-in for the JScript .NET compiler of the Windows .NET Framework, which neither Mono nor
// NuGet serves. It lets ScriptHost load Microsoft.JScript and compile a page, and answers every
// compile with one error that says JScript is not available here.
using System;
using System.CodeDom.Compiler;

namespace Microsoft.JScript
{
	public class JScriptCodeProvider : CodeDomProvider
	{
		[Obsolete]
		public override ICodeCompiler CreateCompiler()
		{
			return new JScriptCompiler();
		}

		[Obsolete]
		public override ICodeGenerator CreateGenerator()
		{
			throw new NotSupportedException();
		}
	}

	public class JScriptCompiler : ICodeCompiler
	{
		public CompilerResults CompileAssemblyFromSource( CompilerParameters options, string source )
		{
			CompilerResults results = new CompilerResults( options.TempFiles );
			results.Errors.Add( new CompilerError( "", 0, 0, "", "JScript .NET is not available on this machine; a page can use @script language=\"c#\"." ) );
			return results;
		}

		public CompilerResults CompileAssemblyFromSourceBatch( CompilerParameters options, string[] sources )
		{
			throw new NotSupportedException();
		}

		public CompilerResults CompileAssemblyFromDom( CompilerParameters options, System.CodeDom.CodeCompileUnit compilationUnit )
		{
			throw new NotSupportedException();
		}

		public CompilerResults CompileAssemblyFromDomBatch( CompilerParameters options, System.CodeDom.CodeCompileUnit[] compilationUnits )
		{
			throw new NotSupportedException();
		}

		public CompilerResults CompileAssemblyFromFile( CompilerParameters options, string fileName )
		{
			throw new NotSupportedException();
		}

		public CompilerResults CompileAssemblyFromFileBatch( CompilerParameters options, string[] fileNames )
		{
			throw new NotSupportedException();
		}
	}
}
