/*
 * Implements IAsyncResult for an operation that outside code completes by calling Notify. Notify
 * records the exception, runs the registered callbacks and signals a ManualResetEvent that is only
 * created when someone asks for it. Waiters get that event through AsyncWaitHandle or block in
 * stopIfNotCompleted.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
namespace TorveNix {

public class KjAsyncResult : IAsyncResult{
	private bool _completed;

	private Object  _stateObject;

	private Object  _ownerLocking;

	private ManualResetEvent _waitHandle;

	private Exception _asyncException;

	private AsyncCallback _callbackHandlers;


	/// <summary>
	/// The accessors are synchronized on this instance, so handlers added or removed from different
	/// threads are not lost; the constructor's callback is the first handler.
	/// </summary>
	public event AsyncCallback _Callback  {
		[MethodImpl(MethodImplOptions.Synchronized)]
		add {
			_callbackHandlers += value;
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove {
			_callbackHandlers -= value;
		}
	}
	public KjAsyncResult(
		AsyncCallback callback,
		object stateObject,
		object owner
		){

		_stateObject = stateObject;
		_completed = false;

		_ownerLocking = owner;

		if (callback != null) {
			_callbackHandlers	+= callback;
		}
	}


	/// <summary>
	/// Completes only once: a second call returns false and changes nothing. It returns true only
	/// when handlers were attached and all of them ran without throwing. If a handler throws, the
	/// finally block still re-enters the owner monitor and sets any existing event before the
	/// exception leaves.
	/// </summary>
	public bool Notify(Exception e) {

		if (_completed){
			return false;
		}
		_completed = true;
		_asyncException = e;


		bool		retFlag = false;
		if (_callbackHandlers != null) {
			// Monitor.Exit requires the calling thread to hold the owner's monitor, so when an
			// owner was given, Notify must be called from inside lock(owner); releasing it lets
			// handlers acquire that lock.
			if( _ownerLocking != null ){
				// Ownerでlockされているのを解除して,,,
				System.Threading.Monitor.Exit( _ownerLocking );

			}
			try{
				// ...ユーザー処理
				_callbackHandlers(this);
				retFlag = true;
			}finally{
				if( _ownerLocking != null ){
					// ...Ownerでロックし直す
					System.Threading.Monitor.Enter( _ownerLocking );
				}
				if (_waitHandle != null){
					_waitHandle.Set();
				}
			}
		}
		if (_waitHandle != null){
			_waitHandle.Set();
		}
		return( retFlag );
	}
	public bool Notify() {
		// Passes on an exception stored earlier through the AsyncException setter, or null if none
		// was stored.
		return( Notify( AsyncException ) );
	}

	public Exception AsyncException {
		get {
			return _asyncException;
		}
		set {
			_asyncException = value;
		}
	}
		
	public bool IsCompleted {
		get{
			return _completed;
		}
	}

	public bool CompletedSynchronously {
		get{
			return false;
		}
	}

	public Object AsyncState {
		get{
			return _stateObject;
		}
	}
	/// <summary>
	/// Blocks until Notify runs and returns true if it had to wait; returns false at once when
	/// already complete. CompareExchange keeps a single event when threads race to create it, and
	/// the second check catches a Notify that finished before the event existed and so could not
	/// set it.
	/// </summary>
	public bool	stopIfNotCompleted()
	{
		if( _completed ){
			return( false );
		}
		if( _waitHandle == null ){
			Interlocked.CompareExchange( ref _waitHandle, new ManualResetEvent( _completed ), null );
		}
		Thread.Sleep( 0 );
		if( _completed ){
			_waitHandle.Set();
			return( false );
		}
		_waitHandle.WaitOne();
		return( true );
	}
	public WaitHandle AsyncWaitHandle {
	  get{
		// The event starts signalled if already complete, and the Set below covers a completion
		// between creation and the check.
		if (_waitHandle == null){
			Interlocked.CompareExchange(ref _waitHandle, new ManualResetEvent(_completed), null);
		}
		if( _completed ){
			_waitHandle.Set();
		}
		return _waitHandle;
	  }
	}
}
}
