using System;
using System.Threading;
using System.Reflection;

namespace NetScriptingProj
{
	public class ScriptThread
	{
		/*****************************************************************************/
		/* Runs the entry point of a compiled script on its own background thread.
		   A timer aborts the thread if it takes too long to execute.
		   Call join if you definitely want to wait for the thread to finish executing.
		 */
		
		public Thread mThread;
		private Assembly mAss;
		private System.Threading.Timer mTimeoutTimer;
		
		public ScriptThread()
			{
			mThread = new Thread(new ThreadStart(go));
			}

		public void go()
			{
			// As a background thread, a script that is still running does not keep the process
			// alive when it exits.
			Thread.CurrentThread.IsBackground = true;
			
			try
				{
      				MethodInfo mainFunc = mAss.EntryPoint;

				//find parameters to main function
				ParameterInfo[] parameters = mainFunc.GetParameters();
	
				//The spec for main can be one of 2 things:
				//[entry] public static void Main(string[] args)
				//[entry] public static void Main()

				if ( parameters.Length == 0 )
    		  		{
				 	mainFunc.Invoke(null,null);
				 	}

			  	else
			  		{
					// A Main(string[] args) gets an empty argument array, never null.
					String[] emptyArray = new String[0];
					Object[] actualArgs = new Object[1];
					actualArgs[0] = emptyArray;
				  	mainFunc.Invoke(null,actualArgs);
				  	}
				}
			catch( Exception )
				{
				// An exception thrown by the script ends the script only, not the host, and the
				// timer below is still stopped.
				}

				// The timer is copied to a local first because the field can be replaced or set to
				// null on another thread.
				System.Threading.Timer timeoutTimer = mTimeoutTimer;
				if ( timeoutTimer != null )
					{
					// Stopping and releasing the timer means a script that has already finished is
					// not aborted later.
					timeoutTimer.Dispose();
					}
				mTimeoutTimer = null;
			}


		public bool join( int timeoutInSeconds )
			{
			//returns false if we timed out
			if ( mThread.IsAlive ) //thread could exit by itself without calling timeoutTimerCallback, and resetting the time, so check
				{
				// The wait is given in milliseconds. For example, 30 seconds becomes 30000.
				bool ret = mThread.Join( timeoutInSeconds * 1000 );
				if ( ret == false )
				    {
                	mThread.Abort();
    	            }

				return ret;
				}
			return true;
			}


        public void startTheThread( Assembly a, bool startTimeoutTimer, int timeout )
        	{
        	mAss = a;

			// A thread that is still running is never replaced, and the call then does nothing,
			// even though mAss has already been changed.
			if ( mThread.IsAlive ) { return; }	//in case we are interrupted but not dead

			mThread = new Thread(new ThreadStart(go));

			// The timer of an earlier run, still armed if that run was stopped or aborted, is
			// released, and the new one is set before the thread starts, so go() stops its own.
			if ( mTimeoutTimer != null ) { mTimeoutTimer.Dispose(); }

        	if ( !startTimeoutTimer )
				{
				// The timer is still created, with an infinite due time, so go() always has a
				// timer it can stop.
				mTimeoutTimer = new System.Threading.Timer(new TimerCallback(timeoutTimerCallback), null, Timeout.Infinite, Timeout.Infinite);
				}
			else
				{
	           	mTimeoutTimer = new System.Threading.Timer(new TimerCallback(timeoutTimerCallback), null, timeout*1000, Timeout.Infinite);
				}

			mThread.Start();
        	}


  		public void timeoutTimerCallback(Object state)
			{
			if ( mThread.IsAlive ) { mThread.Abort(); }
			}
	}
}
