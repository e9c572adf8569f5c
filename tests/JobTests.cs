/*
 * Drives each job of the script host through Form1, then checks the ScriptHost and ScriptThread
 * rules that those jobs rest on. Private members are reached by reflection under names given as
 * strings, so renaming a Form1 field or method breaks the tests that name it. answering sets the
 * static mMainForm so that msgBox shows its dialogs, and a timer closes them with scripted
 * answers. runMain starts Main on an STA thread and waits for its window. Each page goes to a
 * fresh temp file, and tests run one at a time because mMainForm and AppDomain data are shared
 * between them.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace NetScriptingProj.Tests
{
	/// <summary>
	/// One test a job of the script host, through Form1 as the program joins it, then the rules
	/// of ScriptHost and ScriptThread that the jobs rest on. No test opens a dialog: Form1.msgBox
	/// shows nothing while no window is started through Main.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Covers every member kind, so field and call find private and static members alike; field
		/// with a null object reads a static field such as mMainForm.
		/// </summary>
		private const BindingFlags mAll = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		/// <summary>
		/// The directive line that selects the C# compiler; the JScript test page, which lacks it,
		/// is compiled as JScript instead.
		/// </summary>
		private const string mCSharp = "@script language=\"c#\"\n";

		private static T field<T>( object o, string name )
		{
			// Looks the name up on Form1 only; an unknown name makes GetField return null, and
			// GetValue then throws NullReferenceException.
			return (T)typeof(Form1).GetField( name, mAll ).GetValue( o );
		}

		private static void call( Form1 f, string name, params object[] args )
		{
			// Any exception the invoked method throws reaches the test wrapped in a
			// TargetInvocationException.
			typeof(Form1).GetMethod( name, mAll ).Invoke( f, args );
		}

		private static TextBox editor( Form1 f )
		{
			return field<TextBox>( f, "CodeTextBox" );
		}

		private static Form1 formWith( string page )
		{
			Form1 f = new Form1();
			editor( f ).Text = page;
			return f;
		}

		private static string[] listed( Form1 f )
		{
			// Items are read through ToString, so error entries come out as their formatted text,
			// such as "(2,9) Error: ...".
			return field<ListBox>( f, "ErrorListBox" ).Items.Cast<object>().Select( item => item.ToString() ).ToArray();
		}

		private static string tempPage( string text )
		{
			// A new Guid in each name keeps pages from different tests apart.
			string path = Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".ns" );
			File.WriteAllText( path, text );
			return path;
		}

		/// <summary>
		/// Makes f the program's window, so that msgBox asks, and answers each dialog that act
		/// opens with the next answer, Cancel when none is left; gives the dialogs' titles.
		/// </summary>
		private static string answering( Form1 f, Action act, params DialogResult[] answers )
		{
			// Holds the dialogs' captions in the order they appeared, joined by commas.
			string titles = "";
			int n = 0;
			// A WinForms timer ticks through this thread's message loop, which a modal dialog
			// keeps running, so ticks fire while act is blocked inside ShowDialog.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// Takes the first open modal form; while none is open, the tick does nothing.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault( o => o.Modal );
				if( dialog != null )
				{
					titles += ( n == 0 ? "" : "," ) + dialog.Text;
					// Setting DialogResult closes a modal form. Dialogs beyond the given answers
					// get Cancel, so an extra dialog can't hang the test.
					dialog.DialogResult = n < answers.Length ? answers[n] : DialogResult.Cancel;
					n++;
				}
			};
			// mMainForm is static. Setting it lets msgBox show dialogs, and the finally block
			// clears it so later tests stay silent even if act throws.
			typeof(Form1).GetField( "mMainForm", mAll ).SetValue( null, f );
			timer.Start();
			try
			{
				act();
			}
			finally
			{
				timer.Dispose();
				typeof(Form1).GetField( "mMainForm", mAll ).SetValue( null, null );
			}
			return titles;
		}

		/// <summary>
		/// Starts Form1.Main on a thread of its own, hands the shown window to look, and closes it
		/// with File > Exit; Main must then return.
		/// </summary>
		private static void runMain( string[] args, Action<Form1> look )
		{
			Thread t = new Thread( () => typeof(Form1).GetMethod( "Main", mAll ).Invoke( null, new object[] { args } ) );
			// As a background thread, it won't keep the test process alive if Main never returns.
			t.IsBackground = true;
			// WinForms needs a single-threaded apartment for its windows and message loop.
			t.SetApartmentState( ApartmentState.STA );
			t.Start();
			Form1 f = null;
			// Polls up to 400 times at 50 ms, about 20 seconds, until Main has set mMainForm and
			// the window is visible.
			for( int i = 0; i < 400 && ( f == null || !f.Visible ); i++ )
			{
				Thread.Sleep( 50 );
				f = field<Form1>( null, "mMainForm" );
			}
			// The window belongs to Main's thread, so look and the Exit click run there through
			// Invoke.
			f.Invoke( (MethodInvoker)delegate
			{
				look( f );
				field<MenuItem>( f, "FileExit" ).PerformClick();
			} );
			// Exit must end the message loop, and Main must return within ten seconds.
			Assert.True( t.Join( 10000 ) );
		}

		[Fact]
		public void editorOpensWithMenusAndBanner()
		{
			runMain( new string[0], f =>
			{
				// The top-level menus in order, with "&" marking each access key.
				Assert.Equal( new[] { "&File", "&Edit", "&Script", "&Help" }, f.Menu.MenuItems.Cast<MenuItem>().Select( m => m.Text ) );
				// Before any run, the list holds only the two banner lines.
				Assert.Equal( new[] { "Sollanix DotNet Script Host", "Send error reports and suggestions to support@scripthost.example" }, listed( f ) );
			} );
		}

		[Fact]
		public void commandLineRunsPage()
		{
			// The script computes 6*7, so "hello 42" shows that the page was compiled and run, not
			// echoed back.
			string page = tempPage( mCSharp + "Console.WriteLine(\"hello \" + (6*7));\n" );
			// Runs the built program as a separate process under mono, with the page path as its
			// one argument.
			ProcessStartInfo start = new ProcessStartInfo( "mono", "\"" + Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "NetScriptingProj.exe" ) + "\" \"" + page + "\"" );
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process p = Process.Start( start );
			// Output is read to the end before waiting, so a full pipe can't stall the child while
			// the test waits.
			string output = p.StandardOutput.ReadToEnd();
			Assert.True( p.WaitForExit( 60000 ) );
			Assert.Equal( "hello 42", output.Trim() );
		}

		[Fact]
		public void editOpensPageWithoutRunningIt()
		{
			// Only running the page would write the marker, so its absence after the window closes
			// shows that /edit just loads the page.
			string marker = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
			string page = tempPage( mCSharp + "System.IO.File.WriteAllText(@\"" + marker + "\", \"ran\");\n" );
			runMain( new[] { "/edit", page }, f =>
			{
				// The title is the page's file name followed by the program's name.
				Assert.Equal( Path.GetFileName( page ) + " - Sollanix DotNet Script Host", f.Text );
				Assert.Contains( marker, editor( f ).Text );
			} );
			Assert.False( File.Exists( marker ) );
		}

		[Fact]
		public void fileNewEmptiesEditor()
		{
			Form1 f = new Form1();
			// Calling fileOpen directly loads the page without an Open dialog.
			call( f, "fileOpen", tempPage( "text" ) );
			field<MenuItem>( f, "FileNew" ).PerformClick();
			Assert.Equal( "", editor( f ).Text );
			Assert.Equal( "Sollanix DotNet Script Host", f.Text );

			// Yes to the question and then a cancelled Save As keep the unsaved page.
			f = formWith( "unsaved" );
			// The first dialog is the question, captioned with the program's name. Yes leads to
			// Save As, which gets Cancel because no answer is left for it.
			Assert.Equal( "Sollanix DotNet Script Host,Save As", answering( f, () => field<MenuItem>( f, "FileNew" ).PerformClick(), DialogResult.Yes ) );
			Assert.Equal( "unsaved", editor( f ).Text );
		}

		[Fact]
		public void fileOpenAsksFirstAndKeepsPageOnFailure()
		{
			string page = tempPage( "old" );
			Form1 f = new Form1();
			call( f, "fileOpen", page );
			// Opening a path that doesn't exist fails, and the editor and title keep the earlier
			// page.
			call( f, "fileOpen", Path.Combine( Path.GetTempPath(), Guid.NewGuid() + ".ns" ) );
			Assert.Equal( "old", editor( f ).Text );
			Assert.Equal( Path.GetFileName( page ) + " - Sollanix DotNet Script Host", f.Text );

			editor( f ).Text = "changed";
			// With the text changed, Open asks first; Cancel ends it there, so only that one
			// caption is seen.
			Assert.Equal( "Sollanix DotNet Script Host", answering( f, () => field<MenuItem>( f, "FileOpen" ).PerformClick(), DialogResult.Cancel ) );
		}

		[Fact]
		public void fileSaveWritesEditorAndRefusesReadOnly()
		{
			string page = tempPage( "old" );
			Form1 f = new Form1();
			call( f, "fileOpen", page );
			editor( f ).Text = "new";
			field<MenuItem>( f, "FileSave" ).PerformClick();
			Assert.Equal( "new", File.ReadAllText( page ) );

			// With the file read-only, the Save As validation handler is called directly and must
			// set Cancel to refuse the name.
			File.SetAttributes( page, FileAttributes.ReadOnly );
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.FileName = page;
			CancelEventArgs e = new CancelEventArgs();
			call( f, "saveAs_CancelEventHandler", dialog, e );
			Assert.True( e.Cancel );
		}

		[Fact]
		public void droppedFileOpens()
		{
			string page = tempPage( "dropped" );
			Form1 f = new Form1();
			// The first drop holds two files and only the first is loaded; the second drop is a
			// folder.
			foreach( string[] files in new[] { new[] { page, tempPage( "second" ) }, new[] { Path.GetTempPath() } } )
			{
				// A folder can't be read, and leaves the page as it was.
				DataObject data = new DataObject( DataFormats.FileDrop, files );
				// Calls the handler directly with DragEventArgs built around the data, so no real
				// drag is needed.
				call( f, "Form1_DragDrop", f, new DragEventArgs( data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy ) );
				Assert.Equal( "dropped", editor( f ).Text );
				Assert.Equal( Path.GetFileName( page ) + " - Sollanix DotNet Script Host", f.Text );
			}
		}

		[Fact]
		public void editMenuActsOnEditor()
		{
			Form1 f = formWith( "abc" );
			TextBox box = editor( f );
			// Selecting (1,1) covers "b". Cut leaves "ac", and Paste at 2 inserts the cut "b",
			// giving "acb".
			box.Select( 1, 1 );
			field<MenuItem>( f, "EditCut" ).PerformClick();
			Assert.Equal( "ac", box.Text );
			box.Select( 2, 0 );
			field<MenuItem>( f, "EditPaste" ).PerformClick();
			Assert.Equal( "acb", box.Text );
			box.Select( 0, 1 );
			field<MenuItem>( f, "EditCopy" ).PerformClick();
			// Copy leaves the text as it is, and Undo takes back the paste, giving "ac" again.
			Assert.Equal( "a", Clipboard.GetText() );
			field<MenuItem>( f, "EditUndo" ).PerformClick();
			Assert.Equal( "ac", box.Text );
		}

		[Fact]
		public void scriptGoRunsPage()
		{
			// The script stores 42 in this AppDomain's data, and the test reads it after the
			// script thread has ended.
			Form1 f = formWith( mCSharp + "AppDomain.CurrentDomain.SetData(\"go\", 6*7);\n" );
			field<MenuItem>( f, "ScriptGo" ).PerformClick();
			// join waits up to the given seconds and reports whether the thread ended in that
			// time.
			Assert.True( f.mScriptThread.join( 30 ) );
			Assert.Equal( 42, AppDomain.CurrentDomain.GetData( "go" ) );

			// A script that throws ends alone, and its timer is released.
			editor( f ).Text = mCSharp + "throw new Exception();\n";
			// runScript returns true once the page compiles and its thread starts; the throw
			// happens later, on the script thread.
			Assert.True( f.runScript( true ) );
			Assert.True( f.mScriptThread.join( 30 ) );
			// A null mTimeoutTimer shows the timer was released when the thread ended.
			Assert.Null( typeof(ScriptThread).GetField( "mTimeoutTimer", mAll ).GetValue( f.mScriptThread ) );
		}

		[Fact]
		public void scriptStopAbortsAndMenuEnablesOne()
		{
			Form1 f = formWith( mCSharp + "while(true) System.Threading.Thread.Sleep(10);\n" );
			Assert.True( f.runScript( true ) );
			// The Popup handler sets which Script items are enabled, so it is called before
			// Enabled is read.
			call( f, "ScriptMenu_Popup", null, EventArgs.Empty );
			Assert.False( field<MenuItem>( f, "ScriptGo" ).Enabled );
			Assert.True( field<MenuItem>( f, "ScriptStop" ).Enabled );

			field<MenuItem>( f, "ScriptStop" ).PerformClick();
			// Stop aborts the endless loop; joining the raw thread checks that it ended within ten
			// seconds.
			Assert.True( f.mScriptThread.mThread.Join( 10000 ) );
			call( f, "ScriptMenu_Popup", null, EventArgs.Empty );
			Assert.True( field<MenuItem>( f, "ScriptGo" ).Enabled );
			Assert.False( field<MenuItem>( f, "ScriptStop" ).Enabled );
		}

		[Fact]
		public void selectingErrorMovesCaret()
		{
			Form1 f = formWith( mCSharp + "int x = \"a\";\n" );
			// Assigning a string to an int fails to compile, so runScript returns false and fills
			// the error list.
			Assert.False( f.runScript( true ) );
			ListBox list = field<ListBox>( f, "ErrorListBox" );
			list.SelectedIndex = 0;
			Assert.Equal( mCSharp.Length + 8, editor( f ).SelectionStart );

			// A banner line and an error with no position leave the caret where it is.
			list.Items.Insert( 0, "Sollanix DotNet Script Host" );
			// A line of 0 gives this error no position.
			list.Items.Add( new ErrorListBoxItem( new CompilerError( "", 0, 0, "", "no position" ) ) );
			editor( f ).Select( 0, 0 );
			list.SelectedIndex = 0;
			// Selecting the banner at 0 and then the positionless error at 2 both leave
			// SelectionStart at 0.
			list.SelectedIndex = 2;
			Assert.Equal( 0, editor( f ).SelectionStart );
		}

		[Fact]
		public void jscriptPageListsStandInError()
		{
			Form1 f = formWith( "print(\"hi\")\n" );
			Assert.False( f.runScript( true ) );
			// The JScript provider's single error shows as "Error: " plus its message, with no
			// position in front.
			Assert.StartsWith( "Error: JScript .NET is not available", listed( f ).Single() );
		}

		[Fact]
		public void docsStandBesideProgram()
		{
			// docs.html must sit in the output folder beside the program.
			Assert.True( File.Exists( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "docs.html" ) ) );
		}

		[Fact]
		public void firstLanguageAndTimeoutWin()
		{
			ScriptHost host = new ScriptHost();
			// Only the first language and the first timeout count: 7 wins over 9, and cobol is
			// ignored, so the C# page compiles.
			CompilerResults res = host.compile( "@script timeout=\"7\"\n@script language=\"c#\" timeout=\"9\"\n@script language=\"cobol\"\nConsole.Write(\"\");\n" );
			Assert.False( res.Errors.HasErrors );
			Assert.Equal( 7, host.mTimeoutInSeconds );
			// A non-numeric timeout makes compile throw FormatException instead of reporting a
			// compiler error.
			Assert.Throws<FormatException>( () => host.compile( "@script language=\"c#\" timeout=\"soon\"\n" ) );
		}

		[Fact]
		public void assemblyDirectiveAddsReference()
		{
			ScriptHost host = new ScriptHost();
			string page = mCSharp + "new System.Xml.XmlDocument();\n";
			// Without the directive, System.Xml isn't referenced and XmlDocument fails to compile;
			// with it, the same page compiles.
			Assert.True( host.compile( page ).Errors.HasErrors );
			Assert.False( host.compile( "@assembly name=\"System.Xml.dll\"\n" + page ).Errors.HasErrors );
		}

		[Fact]
		public void wrapperKeepsPagePositions()
		{
			// Comments are removed with the line count kept, and a class line closes the wrapper
			// with "}}" in front of it.
			Form1 f = formWith( mCSharp + "/* one\ntwo */\nint x = \"a\"; // x\nclass C { int y = \"c\"; }\n" );
			Assert.False( f.runScript( true ) );
			string[] errors = listed( f );
			Assert.Equal( 2, errors.Length );
			Assert.StartsWith( "(4,9) Error: ", errors[0] );
			Assert.StartsWith( "(5,19) Error: ", errors[1] );

			// A using block is a statement, and "//" or "class" in a literal or a name is neither a
			// comment nor a class.
			Assert.False( new ScriptHost().compile( mCSharp + "using (var r = new System.IO.StringReader(\"a class\")) { }\nstring site = @\"http://example.org\\\";\nint classCount = 1;\n" ).Errors.HasErrors );

			// A page that starts with a class is compiled as it is.
			Assert.False( new ScriptHost().compile( mCSharp + "class P { static void Main() { } }\n" ).Errors.HasErrors );
		}

		[Fact]
		public void errorsAreListedBeforeWarnings()
		{
			// The compiler gives the warning of #warning first.
			Form1 f = formWith( mCSharp + "int x = \"a\";\n#warning look\n" );
			// Errors are sorted ahead of warnings, so the error comes first even though the
			// warning was produced first.
			Assert.False( f.runScript( true ) );
			string[] items = listed( f );
			Assert.StartsWith( "(2,9) Error: ", items[0] );
			Assert.Contains( "Warning: ", items[1] );
		}

		[Fact]
		public void errorColumnWithSeveralDirectiveLines()
		{
			Form1 f = formWith( "@assembly name=\"System.Xml.dll\"\n" + mCSharp + "int x = \"a\";\n" );
			Assert.False( f.runScript( true ) );
			Assert.StartsWith( "(3,9) Error: ", listed( f ).Single() );

			editor( f ).Text = mCSharp + "int x = \"a\";\n";
			Assert.False( f.runScript( true ) );
			Assert.StartsWith( "(2,9) Error: ", listed( f ).Single() );
		}

		[Fact]
		public void timeoutAbortsScript()
		{
			string endless = "@script language=\"c#\" timeout=\"1\"\nwhile(true) System.Threading.Thread.Sleep(10);\n";
			Form1 f = formWith( endless );
			// With timeout="1", the timer aborts the endless loop soon after a second.
			Assert.True( f.runScript( true ) );
			Assert.True( f.mScriptThread.mThread.Join( 10000 ) );

			// From the command line the script runs without a timer, and join aborts it.
			Assert.True( f.runScript( false ) );
			// runScript(false) starts no timer; join(1) gives false after a second and aborts the
			// thread, which then ends.
			Assert.False( f.mScriptThread.join( 1 ) );
			Assert.True( f.mScriptThread.mThread.Join( 10000 ) );
		}
	}
}
