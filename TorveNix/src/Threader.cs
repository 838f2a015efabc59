/*
 * Runs a delegate on a new background thread, passing it the argument array given to the
 * constructor. go starts the thread with the priority chosen through the priority setter. Any
 * exception the delegate throws is written to the optional log instead of leaving the thread.
 */
using System;
using System.Threading;
namespace TorveNix{
public class Threader{
	private DbgLog		_log;
	public DbgLog	Log{
		set{
			_log	= value;
		}
	}
	private	void log( string mess )
	{				
		if( _log == null )	return;
		_log.wLog( "[Threader]" + mess );
	}
	private	void eLog( string str )
	{				
		if( _log == null )	return;
		_log.wLog( "[!][Threader]" + str );
	}
	public delegate void   X( object[] para );
	
	private	Thread	_t;
	private	ThreadPriority	_prio	= ThreadPriority.Normal;
	private	object[]	_para;
	/// <summary>
	/// Values -2 to 2 map from Lowest to Highest; any other value, e.g. 5, means Normal.
	/// </summary>
	public int	priority{
		set{
			int	n	= value;
			switch( n ){
			case -1:
				_prio	= ThreadPriority.BelowNormal;
				break;
			case 1:
				_prio = ThreadPriority.AboveNormal;
				break;
			case -2:
				_prio	= ThreadPriority.Lowest;
				break;
			case 2:
				_prio = ThreadPriority.Highest;
				break;
			default:
				_prio	= ThreadPriority.Normal;
				break;
			}

		}
	}

	private	Threader.X	_mDLG;


	public Threader(	Threader.X	dlg
		, params	object[]	objs )
	{
		_mDLG	= dlg;
		_para	= objs;
	}
	/// <summary>
	/// Returns false instead of throwing if creating or starting the thread fails; as a background
	/// thread it does not keep the process alive.
	/// </summary>
	public bool go() {
	  try{
		_t	= new System.Threading.Thread(
				new System.Threading.ThreadStart( this.th ) );
		if( _t == null ){
			return( false );
		}
		_t.IsBackground	= true;
		_t.Priority	= _prio;
		_t.Start();
		return( true );
	  }catch{
	  }
		return( false );
	}
	private	void	th()
	{
		if( _mDLG == null )	return;
		try {
			_mDLG( _para );
		}catch( Exception ee ){
			eLog( "[th] " + ee.ToString() );
		}
	}
}
}
