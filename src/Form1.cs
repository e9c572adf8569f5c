/*
 * A Windows Forms editor that loads, edits, saves and runs C# script text. runScript hands the
 * box's text to a ScriptHost to compile, lists the compiler's errors and warnings, and on success
 * passes the compiled assembly to a ScriptThread. Main either runs a script file given as the only
 * argument, opens a file named after a /edit switch, or shows the empty editor. mFilename and
 * mOriginalText hold the file name and the text as last loaded or saved. checkFileChangeOK
 * compares the box against that text before New, Open, a drop and closing. Selecting a listed
 * error moves the caret to its line and column.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;

namespace NetScriptingProj
{
	/// <summary>
	/// Wraps one compiler error so the list box shows it through ToString, while keeping the error
	/// itself for caret navigation when the item is selected.
	/// </summary>
	public struct ErrorListBoxItem
	{
		public CompilerError	mError;

		public ErrorListBoxItem( CompilerError e )
		{
			mError = e;
		}

		public override string ToString()
		{
			string message = mError.ErrorText;
			string err;
			
			if( mError.Line == 0 && mError.Column == 0 )
			{
				err = "";
			}
			else
			{
				err = "(" + mError.Line + "," + mError.Column + ") ";
			}


			if( mError.IsWarning )
			{
				return err + "Warning: " + message;
			}
			return  err + "Error: " + message;
		}
	}


	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.TextBox CodeTextBox;
		private System.Windows.Forms.MenuItem FileOpen;
		private System.Windows.Forms.MenuItem FileSave;
		private System.Windows.Forms.MenuItem FileExit;
		private System.Windows.Forms.MenuItem FileNew;
		private System.Windows.Forms.MenuItem FileSaveAs;
		private System.Windows.Forms.MenuItem EditCut;
		private System.Windows.Forms.MenuItem EditPaste;
		private System.Windows.Forms.MenuItem ScriptGo;
		private System.Windows.Forms.MenuItem ScriptStop;
		private System.Windows.Forms.ListBox ErrorListBox;
		private System.Windows.Forms.MenuItem Edit;
		private System.Windows.Forms.MenuItem EditCopy;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem EditUndo;
		private System.Windows.Forms.MenuItem ScriptMenu;
		private System.Windows.Forms.MenuItem HelpIndex;
		private System.Windows.Forms.MenuItem HelpUpdates;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Compiles the editor text; runScript and Main read its timeout, and error navigation
		/// reads its modified code.
		/// </summary>
		private ScriptHost mScriptHost = new ScriptHost();
		/// <summary>
		/// Runs the compiled assembly on its own thread; Main, Stop and the Script menu all reach
		/// that thread through mThread.
		/// </summary>
		public ScriptThread mScriptThread = new ScriptThread();
		private ArrayList mInserts = new ArrayList();
	
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.FileNew = new System.Windows.Forms.MenuItem();
			this.FileOpen = new System.Windows.Forms.MenuItem();
			this.FileSave = new System.Windows.Forms.MenuItem();
			this.FileSaveAs = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.FileExit = new System.Windows.Forms.MenuItem();
			this.Edit = new System.Windows.Forms.MenuItem();
			this.EditUndo = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.EditCut = new System.Windows.Forms.MenuItem();
			this.EditCopy = new System.Windows.Forms.MenuItem();
			this.EditPaste = new System.Windows.Forms.MenuItem();
			this.ScriptMenu = new System.Windows.Forms.MenuItem();
			this.ScriptGo = new System.Windows.Forms.MenuItem();
			this.ScriptStop = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.HelpIndex = new System.Windows.Forms.MenuItem();
			this.CodeTextBox = new System.Windows.Forms.TextBox();
			this.ErrorListBox = new System.Windows.Forms.ListBox();
			this.HelpUpdates = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.Edit,
																					  this.ScriptMenu,
																					  this.menuItem5});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.FileNew,
																					  this.FileOpen,
																					  this.FileSave,
																					  this.FileSaveAs,
																					  this.menuItem7,
																					  this.FileExit});
			this.menuItem1.Text = "&File";
			// 
			// FileNew
			// 
			this.FileNew.Index = 0;
			this.FileNew.Text = "&New";
			this.FileNew.Click += new System.EventHandler(this.FileNew_Click);
			// 
			// FileOpen
			// 
			this.FileOpen.Index = 1;
			this.FileOpen.Text = "&Open...";
			this.FileOpen.Click += new System.EventHandler(this.FileOpen_Click);
			// 
			// FileSave
			// 
			this.FileSave.Index = 2;
			this.FileSave.Text = "&Save";
			this.FileSave.Click += new System.EventHandler(this.FileSave_Click);
			// 
			// FileSaveAs
			// 
			this.FileSaveAs.Index = 3;
			this.FileSaveAs.Text = "Save &As...";
			this.FileSaveAs.Click += new System.EventHandler(this.FileSaveAs_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 4;
			this.menuItem7.Text = "-";
			// 
			// FileExit
			// 
			this.FileExit.Index = 5;
			this.FileExit.Text = "&Exit";
			this.FileExit.Click += new System.EventHandler(this.FileExit_Click);
			// 
			// Edit
			// 
			this.Edit.Index = 1;
			this.Edit.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				 this.EditUndo,
																				 this.menuItem4,
																				 this.EditCut,
																				 this.EditCopy,
																				 this.EditPaste});
			this.Edit.Text = "&Edit";
			// 
			// EditUndo
			// 
			this.EditUndo.Index = 0;
			this.EditUndo.Shortcut = System.Windows.Forms.Shortcut.CtrlZ;
			this.EditUndo.Text = "&Undo";
			this.EditUndo.Click += new System.EventHandler(this.EditUndo_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.Text = "-";
			// 
			// EditCut
			// 
			this.EditCut.Index = 2;
			this.EditCut.Shortcut = System.Windows.Forms.Shortcut.CtrlX;
			this.EditCut.Text = "Cu&t";
			this.EditCut.Click += new System.EventHandler(this.EditCut_Click);
			// 
			// EditCopy
			// 
			this.EditCopy.Index = 3;
			this.EditCopy.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
			this.EditCopy.Text = "&Copy";
			this.EditCopy.Click += new System.EventHandler(this.EditCopy_Click);
			// 
			// EditPaste
			// 
			this.EditPaste.Index = 4;
			this.EditPaste.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
			this.EditPaste.Text = "&Paste";
			this.EditPaste.Click += new System.EventHandler(this.EditPaste_Click);
			// 
			// ScriptMenu
			// 
			this.ScriptMenu.Index = 2;
			this.ScriptMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.ScriptGo,
																					   this.ScriptStop});
			this.ScriptMenu.Text = "&Script";
			this.ScriptMenu.Popup += new System.EventHandler(this.ScriptMenu_Popup);
			// 
			// ScriptGo
			// 
			this.ScriptGo.Index = 0;
			this.ScriptGo.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.ScriptGo.Text = "&Go";
			this.ScriptGo.Click += new System.EventHandler(this.ScriptGo_Click);
			// 
			// ScriptStop
			// 
			this.ScriptStop.Index = 1;
			this.ScriptStop.Shortcut = System.Windows.Forms.Shortcut.CtrlH;
			this.ScriptStop.Text = "Stop";
			this.ScriptStop.Click += new System.EventHandler(this.ScriptStop_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 3;
			this.menuItem5.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.HelpUpdates,
																					  this.HelpIndex});
			this.menuItem5.Text = "&Help";
			// 
			// HelpIndex
			// 
			this.HelpIndex.Index = 1;
			this.HelpIndex.Text = "&Index";
			this.HelpIndex.Click += new System.EventHandler(this.HelpIndex_Click);
			// 
			// CodeTextBox
			// 
			this.CodeTextBox.AcceptsReturn = true;
			this.CodeTextBox.AcceptsTab = true;
			this.CodeTextBox.AllowDrop = true;
			this.CodeTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.CodeTextBox.Font = new System.Drawing.Font("Verdana", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.CodeTextBox.Multiline = true;
			this.CodeTextBox.Name = "CodeTextBox";
			this.CodeTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.CodeTextBox.Size = new System.Drawing.Size(440, 238);
			this.CodeTextBox.TabIndex = 4;
			this.CodeTextBox.Text = "";
			this.CodeTextBox.WordWrap = false;
			this.CodeTextBox.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
			this.CodeTextBox.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
			// 
			// ErrorListBox
			// 
			this.ErrorListBox.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.ErrorListBox.ForeColor = System.Drawing.Color.Blue;
			this.ErrorListBox.Location = new System.Drawing.Point(0, 238);
			this.ErrorListBox.Name = "ErrorListBox";
			this.ErrorListBox.Size = new System.Drawing.Size(440, 43);
			this.ErrorListBox.TabIndex = 0;
			this.ErrorListBox.SelectedIndexChanged += new System.EventHandler(this.ErrorListBox_SelectedIndexChanged);
			// 
			// HelpUpdates
			// 
			this.HelpUpdates.Index = 0;
			this.HelpUpdates.Text = "Check for Updates";
			this.HelpUpdates.Click += new System.EventHandler(this.HelpUpdates_Click);
			// 
			// Form1
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(440, 281);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.CodeTextBox,
																		  this.ErrorListBox});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "DotNetScriptingHost";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.Load += new System.EventHandler(this.Form1_Load);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.Form1_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.Form1_DragEnter);
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main( string[] args ) 
		{
			mMainForm = new Form1();
			// A single argument is a script to run at once: it is loaded, compiled and started
			// without the timer, and the form is shown only if compilation fails and the user asks
			// to edit.
			if( args.Length == 1 )
			{
				mMainForm.fileOpen( args[0] );
				bool startOK = mMainForm.runScript( false );
				if( !startOK )
				{
					DialogResult res = msgBox("Script compilation failed. Do you want to edit?", MessageBoxButtons.YesNo );
					if( res == DialogResult.Yes )
					{
						Application.Run(mMainForm);
					}
				}

				// Waits up to the host's timeout for the script thread; if it has not finished,
				// the thread is aborted and a timeout message is shown.
				bool finished = mMainForm.mScriptThread.join( mMainForm.mScriptHost.mTimeoutInSeconds );
				if( !finished )
				{
					mMainForm.mScriptThread.mThread.Abort();
					msgBox( "Timeout", MessageBoxButtons.OK );
				}
			}
			else
			{
				if( args.Length == 0 )
				{
					// With no arguments, once today is past a fixed date, each start has one
					// chance in 50 of opening the updates page, since Next(50) yields 0 to 49.
					System.DateTime d = new System.DateTime( 2002, 8, 15 );
					int i = d.CompareTo( DateTime.Today );
					if ( i < 0 )
					{
						Random r = new Random();
						if( r.Next( 50 ) == 1 )
						{
							mMainForm.HelpUpdates_Click( null, null );
						}
					}				
					mMainForm.ErrorListBox . Items . Add( "Sollanix DotNet Script Host" );
					mMainForm.ErrorListBox . Items . Add( "Send error reports and suggestions to support@scripthost.example" );
					Application.Run(mMainForm);
				}
				else
				{
					// The /edit switch loads the file named by the second argument and opens the
					// editor without running it.
					if( args[0].ToLower() == "/edit" )
					{
						mMainForm.fileOpen( args[1] );
						Application.Run(mMainForm);
					}
				}
			}
			// With the static form cleared, msgBox returns OK without showing anything from here
			// on.
			mMainForm = null;
		}

		/// <summary>
		/// Shows a warning box owned by the main form; with no form it shows nothing and returns
		/// OK, which callers asking YesNo or YesNoCancel treat as neither Yes nor Cancel.
		/// </summary>
		public static DialogResult msgBox( string msg, MessageBoxButtons buttons )
		{
			if( mMainForm != null )
			{
				return MessageBox.Show( mMainForm, msg, "Sollanix DotNet Script Host",  buttons, MessageBoxIcon.Warning );
			}
			return DialogResult.OK;
		}

		public static DialogResult msgBox( string msg )
		{
			return msgBox( msg, MessageBoxButtons.OK );
		}

		private void FileExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void ScriptStop_Click(object sender, System.EventArgs e)
		{
			// Abort raises ThreadAbortException in the script thread; only a live thread is
			// aborted.
			if( mScriptThread.mThread.IsAlive )
			{
				mScriptThread.mThread.Abort();
			}
		}

		private void ScriptGo_Click(object sender, System.EventArgs e)
		{
			try
			{
				runScript(true);
			}
			catch( Exception ex )
			{
				msgBox( ex.Message );
			}
		}

		/// <summary>
		/// Clears the list, compiles the box's text, and lists every error before any warning.
		/// Warnings alone do not stop the run. Returns false when compile returns null or reports
		/// errors, and starts the script thread otherwise.
		/// </summary>
		public bool runScript(bool startTimer)
		{

			ErrorListBox.Items.Clear();

			CompilerResults res = mScriptHost.compile(CodeTextBox.Text);
			if( res == null )
			{
				return false;
			}
			foreach( CompilerError err in res.Errors )
			{
				if( !err.IsWarning )
				{
					ErrorListBoxItem b = new ErrorListBoxItem( err );
					ErrorListBox.Items.Add( b );
				}
			}
			
			foreach( CompilerError err in res.Errors )
			{
				if( err.IsWarning )
				{
					ErrorListBoxItem b = new ErrorListBoxItem( err );
					ErrorListBox.Items.Add( b );
				}
			}

			if( res.Errors.HasErrors )
			{
				return false;
			}

			mScriptThread.startTheThread( res.CompiledAssembly, startTimer, mScriptHost.mTimeoutInSeconds );

			return true;
		}

		private void FileNew_Click(object sender, System.EventArgs e)
		{
			// Returns early if the user cancels or a requested save does not take place.
			if( !checkFileChangeOK() ) return;

			CodeTextBox.Text = "";
			CodeTextBox.Select( 0, 0 );
			mFilename = "";
			mOriginalText = "";
			setTitle();
		}
	
		private void FileOpen_Click(object sender, System.EventArgs e)
		{
			if( !checkFileChangeOK() ) return;

			OpenFileDialog openDialog = new OpenFileDialog();
			openDialog.Filter = "DotNet Script Host files (*.ns)|*.ns|All files (*.*)|*.*";
			openDialog.FilterIndex = 1;
			openDialog.RestoreDirectory = true; 
			if(openDialog.ShowDialog() == DialogResult.OK)
			{
				fileOpen(openDialog.FileName);
			}
		}

		private void fileOpen(string filename )
		{
			try
			{
				// The whole file is read into mOriginalText before the box is filled, so a fresh
				// load counts as unchanged.
				using( TextReader reader = File.OpenText(filename) )
				{
					mOriginalText = reader.ReadToEnd();
				}
			}
			catch( Exception ex )
			{
				// A file that can't be read leaves the name and the text as they were.
				msgBox( "Open Failed. " + ex.Message );
				return;
			}
			mFilename = filename;
			CodeTextBox.Text = mOriginalText;
			CodeTextBox.Select( 0, 0 );
			setTitle();
		}

		private void FileSave_Click(object sender, System.EventArgs e)
		{
			// With no file name yet, Save acts as Save As; a failed write also falls through to
			// Save As so another path can be chosen.
			if( mFilename == "" )
			{
				FileSaveAs_Click(sender,e);
				return;
			}
			try
			{
				using( StreamWriter writer = File.CreateText(mFilename) )
				{
					writer.Write(CodeTextBox.Text );
				}
				mOriginalText = CodeTextBox.Text;
			}
			catch( Exception )
			{
				FileSaveAs_Click(sender,e);
			}
		}

		private void FileSaveAs_Click(object sender, System.EventArgs e)
		{
			SaveFileDialog saveDialog = new SaveFileDialog();
			
			saveDialog.Filter = "DotNet Script Host files (*.ns)|*.ns|All files (*.*)|*.*";
			saveDialog.FilterIndex = 1;
			saveDialog.RestoreDirectory = true;

			// FileOk runs saveAs_CancelEventHandler before the dialog closes, which keeps the
			// dialog open when a read-only file is picked.
			saveDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.saveAs_CancelEventHandler);
			
			if(saveDialog.ShowDialog() == DialogResult.OK)
			{
				// The name is taken before the write, so after a failed write the new name and
				// title stay while mOriginalText does not change, and the text still counts as
				// modified.
				mFilename = saveDialog.FileName;
				try
				{
					using( StreamWriter writer = File.CreateText(mFilename) )
					{
						writer.Write(CodeTextBox.Text );
					}
					mOriginalText = CodeTextBox.Text;
				}
				catch( Exception ex )
				{
					msgBox( "Write Failed. " + ex.Message ); 
				}
				setTitle();
			}
		}

		private void Form1_DragEnter( object sender, System.Windows.Forms.DragEventArgs e )
		{
			// Only file drops are accepted, and they are shown as a copy.
			if( e.Data.GetDataPresent( DataFormats.FileDrop ) )
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}


		/// <summary>
		/// Compares against the text as last loaded or saved. Cancel returns false; Yes saves
		/// first and goes on only if the save took place, and No goes on and discards the changes.
		/// </summary>
		private bool checkFileChangeOK()
		{
			if ( CodeTextBox.Text != mOriginalText )
			{
				DialogResult res = msgBox( "Do you want to save your script?", MessageBoxButtons.YesNoCancel );
				if( res == DialogResult.Cancel )
				{
					return false;
				}
				if( res == DialogResult.Yes )
				{
					FileSave_Click(null,null);
					// FileSave_Click may go through Save As, which the user can cancel; the text
					// matching mOriginalText is what shows the save happened.
					return CodeTextBox.Text == mOriginalText;
				}
			}
			return true;
		}

		private void Form1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			// Only the first of several dropped files is opened.
			string [] strArray = (string [])e.Data.GetData(DataFormats.FileDrop);
			string dropped = strArray[0];
			
			if( !checkFileChangeOK() )
			{
				return;
			}

			fileOpen( dropped );
		}

		private void setTitle()
		{
			if( mFilename == "" )
			{
				this.Text = ("Sollanix DotNet Script Host" );
				return;
			}
			// Takes the part after the last backslash, or after the last slash if there is none; a
			// path ending in \scripts\a.ns shows as a.ns.
			int i = mFilename.LastIndexOf(@"\");
			if( i == -1 )
			{
				i = mFilename.LastIndexOf(@"/");
			}

			string displayName = mFilename;
			if( i != -1 && i < mFilename.Length )
			{
				displayName = mFilename.Substring( i+1 );
			}
			this.Text = ( displayName + " - Sollanix DotNet Script Host" );
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if( !checkFileChangeOK() )
			{
				// Cancelling keeps the form open when the user picks Cancel or a chosen save does
				// not happen.
				e.Cancel = true;
			}
		}

		private void saveAs_CancelEventHandler( object sender, System.ComponentModel.CancelEventArgs e )
		{
			SaveFileDialog s = (SaveFileDialog)sender;
			FileInfo x = new FileInfo( s.FileName );
			// Only an existing file with the read-only attribute is refused; a new name passes.
			if( x.Exists && ( FileAttributes.ReadOnly & x.Attributes ) > 0 )
			{
				msgBox( "File is Read Only" ); 
				e.Cancel = true;
			}
		}

		private void EditCut_Click(object sender, System.EventArgs e)
		{
			CodeTextBox.Cut();
		}

		private void EditCopy_Click(object sender, System.EventArgs e)
		{
			CodeTextBox.Copy();			
		}

		private void EditPaste_Click(object sender, System.EventArgs e)
		{
			CodeTextBox.Paste();
		}

		private void EditUndo_Click(object sender, System.EventArgs e)
		{
			CodeTextBox.Undo();
		}

		private void ScriptMenu_Popup(object sender, System.EventArgs e)
		{
			// Go and Stop are set each time the menu opens, so exactly one is enabled, depending
			// on whether the script thread is alive.
			if( mScriptThread.mThread.IsAlive )
			{
				ScriptGo.Enabled = false;
				ScriptStop.Enabled = true;
			}
			else
			{
				ScriptGo.Enabled = true;
				ScriptStop.Enabled = false;
			}
		}

		
		private int getIndexOfLine( string s, int lineNumber )
		{
			int linestart = 0;
			for( int x = 1; x < lineNumber; x++ )
			{
				int t = s.IndexOf( '\n', linestart );
				if( t != -1 )
				{
					linestart = t+1;
				}
			}
			return linestart;
		}

		private void ErrorListBox_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			try
			{
				ErrorListBoxItem b = (ErrorListBoxItem)ErrorListBox.SelectedItem;
				// Items without a position are skipped; the cast throws for plain string items
				// such as the start-up lines and for no selection, and the empty catch ignores
				// that.
				if( b.mError.Column == 0 || b.mError.Line == 0 ) return;
				CodeTextBox.Focus();
				string theError = CodeTextBox.Lines[ b.mError.Line - 1 ];
				string newlyAdded = "";
				TextReader r = new StringReader( mScriptHost.mModifiedCode );
				int x;
				for( x = 0; x < b.mError.Line; x++ )
				{
					newlyAdded =r.ReadLine();
				}
				if( newlyAdded != theError )
				{
					newlyAdded = theError;
				}
				int linestart = getIndexOfLine( CodeTextBox.Text, b.mError.Line  );
				CodeTextBox.Select( linestart + b.mError.Column - 1, 0 );
				CodeTextBox.ScrollToCaret();
			}
			catch( Exception )
			{
			}
		}

		private void HelpIndex_Click(object sender, System.EventArgs e)
		{
			try
			{
				Process me = Process.GetCurrentProcess();
				string myPath = Application.ExecutablePath;
				// Strips the module's file name from the executable path to get its folder, then
				// opens docs.html from there with the shell's default handler; any failure is
				// ignored.
				int nameLength = me.MainModule.ModuleName.Length;
				int newLength = myPath.Length - nameLength;
				myPath = myPath.Substring( 0, newLength );
				string helpFile = myPath + "docs.html";
				Process.Start ( helpFile );
			}
			catch( Exception )
			{
			}
		}

		private void HelpUpdates_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Opens the updates page with the default handler, ignoring any failure.
				Process.Start ( "http://www.scripthost.example/updates/dnsh100.html" );
			}
			catch( Exception )
			{
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Static so that Main and the static msgBox share the one form.
		/// </summary>
		private static Form1 mMainForm = null;
		private string mFilename = "";
		private string mOriginalText = "";
	}
}
