using System;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Reflection;
using System.IO;
using System.Collections.Specialized;

namespace NetScriptingProj
{
	public class ScriptHost
	{
		//This is a very simple script host.  It compiles a string of code, finds
		//its Main(), and runs it.

		public int mTimeoutInSeconds;
        public string mModifiedCode = "";

		private const string mModificationA = 
			"class SollanixScriptStartup{public static void Main(string[] args){";

        ///<summary>
        ///Returns a reference to an ICodeCompiler that can compile code in your
		///desired language, or null if the language is unknown.
        ///</summary>
		private ICodeCompiler getCompiler( string language )
        {
        	if (language == "c#" || language == "cs" || language =="csharp")
            	{
                    //find the compiler that generates .net from C#
                    CodeDomProvider c = new CSharpCodeProvider();
                    return c.CreateCompiler();
                }
            else if ( language == ""  || language == "jscript" || language == "js" )
                {
                //find the compiler that generates .net from JScript.NET, and compile
                Assembly jScriptAssembly = Assembly.LoadWithPartialName("Microsoft.JScript,Version=7.0.3300.0");
                CodeDomProvider jScriptProvider =
                    (CodeDomProvider)jScriptAssembly.
                    CreateInstance("Microsoft.JScript.JScriptCodeProvider", true);
                return jScriptProvider.CreateCompiler();
                }
            else    //unknown language
                {
                return null;
                }
		}

        ///<summary>
        ///Parses this tag instruction and returns the value if this instruction starts with instructionName.
        ///O/W, returns null.
        ///</summary>
		private String getInstructionParam( String nextLine, String instructionName, String name )
        {
        // The loop steps over each name="value" pair until it reaches the wanted name. It returns
        // null as soon as the text stops matching that shape. For example, with name "timeout",
        // the line script language="c#" timeout="30" gives "30".
        if (nextLine.StartsWith(instructionName) == false) { return null; }
        nextLine = nextLine.Substring(instructionName.Length).Trim();

        //must be of form:        language = "c#", name="asdf"
        String value=null;
        while ( true )
            {

	        if (!nextLine.StartsWith(name))
        	    {
	            //skip to equal sign
	            int equalSignIndex = nextLine.IndexOf('=');
	            if (equalSignIndex == -1) { return null; }


	            //Get rid of all the preceding chars (spaces and the =)
	            nextLine = nextLine.Substring(equalSignIndex+1).TrimStart();


	            //must have " before the value
	            if (!nextLine.StartsWith("\"")) { return null; }
	            nextLine = nextLine.Substring(1).TrimStart();

	            //locate closing "
	            equalSignIndex = nextLine.IndexOf('"');
	            if (equalSignIndex == -1) { return null; }


	            //Get rid of all the preceding chars (the value and the closing ")
	            nextLine = nextLine.Substring(equalSignIndex+1).TrimStart();
        	    }
	        else
        		{
	            //assume of format: language    =  "FCG     "
	            nextLine = nextLine.Substring(name.Length).Trim();
	            if (!nextLine.StartsWith("=")) { return null; }
	            nextLine = nextLine.Substring(1).TrimStart();
	            if (!nextLine.StartsWith("\"")) { return null; }
	            // Trim also removes spaces just inside the opening quote. A value such as " c# "
	            // therefore comes back with only its trailing spaces.
	            nextLine = nextLine.Substring(1).Trim();

	            //end at " or eol
	            int endQuote = nextLine.IndexOf("\"");
	            if (endQuote == -1) { return null; }

	            value = nextLine.Substring(0,endQuote);
		        }

                // On the other branch value stays null, so the loop goes on with whatever text
                // is left after the pair it skipped.
                if ( value != null ) { break; }
            }

        return value;
		}



        /// <summary>
        /// Takes a string of code, in a particular language, and compiles it in memory.
		/// The leading lines of the page can add an assembly reference, or set the language
		/// and the timeout, with the following formats:
		///@assembly name="dllname.dll"
		///@script language="c#" timeout="30"
        /// </summary>
		public CompilerResults compile( String codePageOriginal)
        {
        	TextReader reader = new StringReader(codePageOriginal);
        	String line;
        	String codePage="";


			StringCollection usedAssemblies = new StringCollection();
				//Create a new one each time you run
				//this function, on purpose; otherwise compiler would look
				//in references you defined before in
				//the source pages.

			String language=null;

            mTimeoutInSeconds = 0;
            String timeout = null;

			//this is the first line of the actual script text
			line = reader.ReadLine();
			int textStartsAtLine = 1;

			bool done=false;
			while ( (!done) && (line != null) )
    			{
    			line = line.Trim();
    			if (line.StartsWith("@"))
		    		{
		    		// Lower-casing here makes directive names, language names and assembly names
		    		// all case-insensitive. It is also why the base references below are compared
		    		// in lower case.
		    		line = line.Remove(0,1).Trim().ToLower();

		        	if (line.StartsWith("assembly"))
		    	    	{
		        		String assembly = getInstructionParam(line,"assembly","name");
		        		if ( assembly != null )
		    		        {
							//Remove it first, so each assembly is referenced only once.
							usedAssemblies.Remove(assembly);
							usedAssemblies.Add(assembly);
				            }
				        }

            		else if (line.StartsWith("script"))
            			{
            			// The first script directive that names a language wins. Later ones cannot
            			// override it, and the same goes for timeout.
            			if (language == null)
            				{
	        	        	language = getInstructionParam(line,"script","language");
    	    	        	}

            			if (timeout == null)
            				{
	        	        	timeout = getInstructionParam(line,"script","timeout");
    	    	        	}
    	    	    	}

                    // Each directive line becomes an empty line in the compiled page, so line
                    // numbers in compiler errors still line up with the user's page.
                    codePage += '\n';

                    line = reader.ReadLine();
                    textStartsAtLine++;
	        		  	}

	 			else
	 		 		{
	 		 		done = true;
	 		 		}
	 		 	}

            if (timeout == null)
				{
				mTimeoutInSeconds = 30;
				}
			else
				{
				// A timeout value that is not a number makes Int32.Parse throw here, before any
				// compile happens.
				mTimeoutInSeconds = Int32.Parse(timeout);
				}

			//no language given means JScript
			if ( language == null ) { language = ""; }

            //wrap the page if it is C#
			int modificationA = 0;
			int modificationB = 0;
			// At this point line holds the first line that is not a directive, or null if the page
			// had only directives. Concatenating null adds nothing.
			string text = line + '\n' + reader.ReadToEnd();
			
            if ( language  == "c#" || language == "cs" || language == "csharp" )
                {
                codePage += "using System;\r\n";
                text = addWrapperToPage(false,text,out modificationA, out modificationB);
                // The wrapper counts the using line as line 1, which stands where the last
                // directive line is on the user's page; move its lines onto the user's page.
                // Int32.MaxValue, for no such line, wraps to a negative line that matches no error.
                modificationA += textStartsAtLine - 2;
                modificationB += textStartsAtLine - 2;
                }
			else
                {
                codePage += "import System;\r\n";
                }
                
			codePage += text;


			//now, check and see what the new references we should load (need to
			//always be lower case).  Remove the base references

			usedAssemblies.Remove("system");
			usedAssemblies.Remove("system.windows.forms");


			//Include the base assemblies
			if ( !usedAssemblies.Contains("system.dll") ) {usedAssemblies.Add("system.dll");}
			if ( !usedAssemblies.Contains("system.windows.forms.dll") ) {usedAssemblies.Add("system.windows.forms.dll");}


			CompilerParameters cp = new CompilerParameters();
			cp.GenerateInMemory = true;

            //Kill them when you're done executing them
			cp.IncludeDebugInformation = false;
			
            //Most important: set it to generate executables.  We're gonna be running their code anyway.
			cp.GenerateExecutable = true;

			StringEnumerator enumerator = usedAssemblies.GetEnumerator();
			while ( enumerator.MoveNext() )
				{
    	        cp.ReferencedAssemblies.Add(enumerator.Current);
        		}


			//now find the compiler we want to compile with.
			ICodeCompiler C = getCompiler(language);
			if ( C == null )
			    {
    	        //Tell user there's an error (use a message box for now)
	            Form1.msgBox("Unknown Language: " + language);
    	        return null;
        		}


			//actual compile
			CompilerResults CR = C.CompileAssemblyFromSource( cp,codePage);

            mModifiedCode = codePage;

			foreach ( CompilerError error in CR.Errors )
			    {
        		if ( error.Line != 0 ) { error.Line--; }


				// Compiled line numbers count the prepended using or import line, so after the
				// decrement they match the page text. Only the line that got the wrapper prefix,
				// or the one that got the closing braces, needs its column shifted back.
				if ( error.Line == modificationA      )
			   		{
				    // The prefix was inserted in front of the user's first statement, so columns
				    // past it move left by its length. Smaller columns fall inside the wrapper
				    // itself and are left alone.
				    if ( error.Column > mModificationA.Length )
				        {
	        	       	error.Column -= mModificationA.Length;
		    	       	}
			    	}

			 	else if ( error.Line == modificationB && error.Column > 2 )
			 		{
			 		error.Column -= 2;
			 		}
	        	}

			return CR;
		}



		//remove comments from a string of text originally containing several lines
		private String removeLineComments(String original, String comment)
			{
			TextReader lineReader = new StringReader(original);
			String retval = "";


			String currentLine = lineReader.ReadLine();
			while ( currentLine != null )
			    {
				// The cut is made at the first comment marker outside string and character literals.
				int commentStartIndex = indexOutsideLiterals(currentLine, comment, false);
				if ( commentStartIndex == -1 )
				    {
	        	    // Every line keeps its line break, so the line count stays the same for error
	        	    // mapping.
	        	    retval += currentLine + "\r\n";
		        	}
				else
				    {
		        	retval+= currentLine.Substring(0,commentStartIndex) + "\r\n";
		        	}

		    	currentLine = lineReader.ReadLine();
	        	}

		    return retval;
		    }



		/// <summary>
		/// Returns where marker first stands in line outside string and character literals, or -1.
		/// A wholeWord marker counts only where no letter, digit or _ touches it, so "classes"
		/// holds no "class".
		/// </summary>
		private int indexOutsideLiterals( String line, String marker, bool wholeWord )
			{
			char quote = ' ';
			bool verbatim = false;
			for ( int i = 0; i < line.Length; i++ )
				{
				char c = line[i];
				if ( quote != ' ' )
					{
					//a backslash escapes the next character, except in a verbatim @"..." string
					if ( c == '\\' && !verbatim ) { i++; }
					else if ( c == quote ) { quote = ' '; }
					}
				else if ( String.CompareOrdinal(line, i, marker, 0, marker.Length) == 0
					&& !( wholeWord && ( isWordChar(line, i - 1) || isWordChar(line, i + marker.Length) ) ) )
					{
					return i;
					}
				else if ( c == '"' || c == '\'' )
					{
					quote = c;
					verbatim = ( i > 0 && line[i - 1] == '@' );
					}
				}
			return -1;
			}

		private bool isWordChar( String line, int index )
			{
			return index >= 0 && index < line.Length && ( Char.IsLetterOrDigit(line[index]) || line[index] == '_' );
			}



		private String removeCSMultiLineComments( String original )
			{
			//Now remove /* */ in C#
			string retval = "";
			while ( true )
			    {
				int stringStartIndex = original.IndexOf("/*");
				if ( stringStartIndex == -1 )
				    {
                    retval += original;
                    return retval;
				    }

				retval += original.Substring(0,stringStartIndex);
				original = original.Substring(stringStartIndex);

				int stringEndIndex = original.IndexOf("*/");
        		// An unclosed comment drops everything from its opening marker to the end of the
        		// text.
        		if ( stringEndIndex == -1 )
	        	    {
	        	    return retval;
	        	    }

				String final = original.Substring(0,stringEndIndex + 2);

        		//keep the same # of newlines as the matching "* /"
	        	String[] doc = final.Split('\n');
				for ( int i = 1; i < doc.Length; i++ )
				    {
					retval += "\r\n";
					}

				original = original.Substring(stringEndIndex+2);
				}
			}




        /// <summary>
        /// Wraps up a page of code in VB.NET or C# in a static Main()
        /// function.
        ///
        /// If you return error lines for the body by 1, it should net out to what
        /// the user expects.
        /// </summary>
		private String addWrapperToPage(bool isVB, String body, out int modifiedLineA, out int modifiedLineB)
		    {
			// This starts at 1 and the first read makes it 2, because the compiled page has one
			// extra using or import line at the top.
			int currentLine = 1;

			if ( isVB )
				{
				body = removeLineComments(body,"'");
				}
			else
				{
				body = removeCSMultiLineComments(body);
				body = removeLineComments(body,"//");
				}

			String codeClass = "class";
			String codeNamespace = "namespace";
			String usingStatement = "using";
			if ( isVB ) { usingStatement = "imports"; }

			
			//default: the position of these modifications change
			modifiedLineA = Int32.MaxValue;
			modifiedLineB = Int32.MaxValue;

			//first find the line that already has the Namespace or Class keywords on it


			String toRetVal = "";


			TextReader repl = new StringReader(body);

			String line="";
			String lineTrimmed;

			bool skippedUsing = false;
			while ( !skippedUsing )
			    {
				line = repl.ReadLine();
				currentLine++;
				if ( line == null ) { return toRetVal; }

				// A class or namespace that appears before any statement means the page is taken
				// as a full program and passed on unwrapped.
				if ( indexOutsideLiterals(line, codeClass, true) != -1 || indexOutsideLiterals(line, codeNamespace, true) != -1 )
				    {
					toRetVal +=line + "\n";
        	        toRetVal += repl.ReadToEnd();
	    	        return toRetVal;
				    }

                lineTrimmed = line.Trim().ToLower();
	            // Using lines and blank lines stay outside the wrapper, since C# requires using
	            // directives before the class. A using block, "using (", is a statement.
	            if ( ( lineTrimmed.StartsWith( usingStatement ) && !lineTrimmed.Substring( usingStatement.Length ).TrimStart().StartsWith( "(" ) ) || lineTrimmed == ""  )
		            {
		            toRetVal += line + "\n";
                	}
            	else
                	{
	        	    skippedUsing = true;
		        	}
		    	}


			//The first statement after the using lines opens the wrapper class and Main(),
			//unless it is already a class or namespace.
			lineTrimmed = line.Trim().ToLower();
		    if ( indexOutsideLiterals(lineTrimmed, codeClass, true) == -1 && indexOutsideLiterals(lineTrimmed, codeNamespace, true) == -1  )
		        {
				modifiedLineA = currentLine;
				toRetVal += mModificationA;
				toRetVal += line + "\n";
				}
			else
			    {
				toRetVal += line + "\n";
        	    toRetVal += repl.ReadToEnd();
            	 return toRetVal;
				}

			//Find the first instance of the namespace or class keyword, and put in a modification right before it.
			bool done = false;
			while ( !done )
				{
				line = repl.ReadLine();
				currentLine++;
				if ( line == null )
					{
					done = true;
					break;
					}
						
				if ( indexOutsideLiterals(line, codeNamespace, true) != -1 )
					{
					int namespaceIndex = indexOutsideLiterals(line, codeNamespace, true);
					line = line.Insert(namespaceIndex,"}}");
					modifiedLineB = currentLine;
					toRetVal+=line + "\n";
					toRetVal += repl.ReadToEnd();
					return toRetVal;
					}
				else if ( indexOutsideLiterals(line, codeClass, true) != -1 )
					{
					int classIndex = indexOutsideLiterals(line, codeClass, true);
					line = line.Insert(classIndex,"}}");
					modifiedLineB = currentLine;
					toRetVal+=line + "\n";
					toRetVal += repl.ReadToEnd();
					return toRetVal;
					}
					
				toRetVal+=line + "\n";
				}

				
			// This is only reached at end of input, with line set to null, so this appends just a
			// newline.
			toRetVal+=line + "\n";
			toRetVal+=repl.ReadToEnd() + "\n";
			toRetVal += "}}\n";
			return toRetVal;
		}
    }
}
