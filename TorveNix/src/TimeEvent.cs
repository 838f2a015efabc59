/*
 * Keeps a table of named repeating timers and reports which ones are due. Three lists share one
 * index per event: _events holds the name, _nextTick the next due time in ticks and _plusSec the
 * repeat interval in seconds, so every add, replace and delete touches all three at the same
 * index. Public *_sync methods take SyncRoot and call their *_noSync partners; Monitor locks are
 * re-entrant, so one sync method may call another. Events come from API calls or from a section of
 * a text file, and getMaturedEvent_sync hands out the names that are due and can reschedule them.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Threading;


namespace TorveNix{
public class TimeEvent{
	private StringUtil	_events;
	private LongUtil	_nextTick;
	private LongUtil	_plusSec;

	// Option Flags from user.  ------------
	private	string	_cmdFile;


	private DbgLog	_log;
	private string _logId = "[TimeEvent]";

	private Mutex	_mutLog;

	/// <summary>
	/// Chooses the catch-up rule that update_nextTick_noSync uses for a run that fell behind.
	/// </summary>
	public bool	IncrementalAdjust;

	public TimeEvent( bool incremental_adjust )
	{
		IncrementalAdjust = incremental_adjust;
		init_TimeEvent_noSync();
	}
	/// <summary>
	/// Replaces all three lists with empty ones, which drops every event. The constructor calls it
	/// without a lock; registEvent_sync with init calls it under SyncRoot. Exceptions are
	/// swallowed.
	/// </summary>
	public void init_TimeEvent_noSync()
	{
		try{
			_cmdFile= null;
			_events = new StringUtil();
			_nextTick = new LongUtil();
			_plusSec= new LongUtil( null, 0, -1 );
			log("[init_TimeEvent]"+KjString.str_End);

		}catch{}
	}
	public void set_cmdDir( string fname )
	{
		_cmdFile	= fname;

		if( ! File.Exists( _cmdFile ) ){
			log( "[set_cmdDir] _cmdFile is set, NOT exists YET. \""
					+ _cmdFile +"\" "
			);
		}
	}
	public DbgLog Log{ get{ return( _log ); } }
	/// <summary>
	/// The log is also passed to _events, so init must have created it first; an empty logId keeps
	/// the default tag.
	/// </summary>
	public void set_log(DbgLog log, string logId ){
		_log= log;
		if( KjString.notNOZLS( logId ) ){
			_logId = "[TimeEvent][" + logId + "]";
		}
		if( _mutLog == null ){
			_mutLog	= new Mutex();
		}
		_events.Log= log;
		this.log( "[LOGGING START]" );

	}
	private void log( string str ){
		if( _log == null )	return;
		_log.wLog(  _logId + str );
	}
	private void eLog( string str ){
		if( _log == null )	return;
		_log.wLog(  "[!]" + _logId + str );
	}
		// -------------------------------------------------------
		// DATA manipulation
		// -------------------------------------------------------
	public readonly Object	SyncRoot = new Object();
	/// <summary>
	/// Update mode only changes an event that already exists; regEvent_sync may also add a new one.
	/// </summary>
	public int updateEvent_sync( string str, long tValNext, int plusSec )
	{
		int res;

		lock( SyncRoot ){
			res= regEvent_noSync( str, tValNext, plusSec, true );
		}
		return res;
	}
	public int regEvent_sync( string str, long tValNext, long plusSec )
	{
		int res;
		lock( SyncRoot ){
			res= regEvent_noSync( str, tValNext, plusSec, false );
		}
		return( res );
	}
	/// <summary>
	/// Returns the event's index, or -9999. A known name is overwritten in place; there a negative
	/// plusSec means keep the stored interval, and the call fails if none is stored. An unknown
	/// name is added only outside update mode, with a non-empty name and a plusSec of 0 or more. A
	/// tValNext below 1 means now.
	/// </summary>
	private int regEvent_noSync( string str, long tValNext, long plusSec, bool updateMode )
	{
		int	index;
		string	head_str = "[regEvent_noSync]["+str+"]";

		if( tValNext < 1 ){
			tValNext	= KjTime.Now;
		}
		index= _events.getIndex_wL( str );

		if( index != _events.NullIndex ){ // It ALREADY Exist.
			if( plusSec < 0 ){
				if( _plusSec.isDefault( index ) ){
					return( -9999 );
				}
				plusSec=(int)_plusSec.getLong_wL( index );
			}
			log( head_str + " Replace mode" );
			_nextTick.replace_wL( index, tValNext );
			_plusSec.replace_wL( index, plusSec );

		}else{ // NOT Exist
			log( head_str + " NewlyAdd mode" );
			if( updateMode || KjString.isNOZLS( str ) || plusSec < 0 ){
				eLog( head_str + " NG, updateMode"
					+ updateMode + " plusSec=" + plusSec
				);
				return( -9999 );
			}
			index= _events.add_wM( str );
			_nextTick.putNS_wM( index, tValNext );
			_plusSec.putNS_wM( index, plusSec );
		}

		if( _log != null ){
			var	tmAry = KjTime.convTicksToString( tValNext );
			log( head_str + "[idx=" + index + "] tVal[tick]=" + tValNext
				+ "(" + tmAry[0] + " "+ tmAry[1] +")"
				+ " plusVal[sec]=" + plusSec
			);
		}

		return( index );
	}
	/// <summary>
	/// Returns the removed index, or NullIndex when the name is unknown.
	/// </summary>
	public int del_event_sync( string str )
	{
		int	index;
		int res;

		lock( SyncRoot ){
			index	= _events.getIndex_wL( str );
			if( index != _events.NullIndex ){
				_events.delete_wM( index );
				_nextTick.delete_wL( index );
				_plusSec.delete_wL( index );
			}
			res	= index;
		}
		return( res );
	}
	/// <summary>
	/// Removes every event whose name starts with prefix_str and returns how many were removed. The
	/// match is ordinal, so it is case-sensitive, and an empty prefix matches all. Indices are
	/// collected in a first pass that follows nxt along the chained StringUtil, then deleted in a
	/// second pass.
	/// </summary>
	public int delEventAll_sync( string prefix_str )
	{
		string	one;
		int		idx;
		IntRosary	aryIndex = new IntRosary( 16 );
		lock( SyncRoot ){
			StringUtil	su = _events;
			StringUtil	nxt= null;
			for(	int	index0	= -1;	su != null;	su = nxt ){
				one		= null;
				idx = su.fetchNext( ref index0, ref one, ref nxt );
				if( idx == su.NullIndex || one == null )	break;
				if( one.StartsWith(  prefix_str, StringComparison.Ordinal ) ){
					aryIndex.append( idx );
				}
			}
			if( aryIndex.Length > 0 ){
				for( int i = 0;  i < aryIndex.Length;  i++ ){
					_events.delete_wM(   aryIndex[ i ] );
					_nextTick.delete_wL( aryIndex[ i ] );
					_plusSec.delete_wL(  aryIndex[ i ] );
				}
			}
		}

		return( aryIndex.Length );
	}
	/// <summary>
	/// Returns a copy of the names, or null on an exception. When plusSec is non-null it also
	/// receives, by index, the interval of each event that has one; entries holding the default
	/// value are skipped.
	/// </summary>
	public StringUtil getInfo_Events_sync( ref LongUtil plusSec )
	{
		string	head_str = "[getInfo_Events_sync]";

		try{
			if( _log != null ){
				log( head_str + KjString.str_Enter );
			}

			StringUtil	su1 = null;
			StringUtil	su2;
			string	str;
			int	idx;
			lock( SyncRoot ){
				su1	= _events.duplicate_wL();
				if( su1 != null && plusSec != null ){
					su2	= su1;
					StringUtil	str_su = null;
					int index0 = -1;
					for(;  su2 != null;  su2= str_su ){
						str = null;
						idx	= su2.fetchNext( ref index0, ref str, ref str_su );
						if( idx == su2.NullIndex)	break;

						long lngPlus	= _plusSec.getLong_wL( idx );
						if( _plusSec.DefValue != lngPlus ){
							plusSec.addNS_nL(idx, lngPlus );
						}
					}
				}
			}
			if( _log != null ){
				log( head_str + KjString.str_End );
			}
			return( su1 );

		}catch( Exception ee ){
			eLog( head_str + ee.ToString() );
		}
		return( null );
	}
	/// <summary>
	/// Returns the interval in seconds, -1 for an unknown name, -2 when no interval is stored and
	/// -3 on an exception.
	/// </summary>
	public long getInterval( string str )
	{
		try{
			int	index	= _events.getIndex_wL( str );
			if( index == _events.NullIndex ){	
				return( -1 );
			}
			long	intvl = _plusSec.getLong_wL( index );
			if( _plusSec.DefValue == intvl )	return( -2 );
			return( intvl );
		}catch{
		}
		return( -3 );
	}
	public bool setInterval_sync( string str, long intv_sec )
	{
		bool	res1;
		lock( SyncRoot ){
			res1	= setInterval_noSync( str, intv_sec );
		}
		return( res1 );
	}
	/// <summary>
	/// A known name goes to changeInterval_noSync. A new one needs at least 1 s and is added with
	/// its next tick set to the current time.
	/// </summary>
	private bool setInterval_noSync( string str, long intv_sec )
	{
		string	head_str = "[setInterval_noSync]["+str+"]";

		try{
			log( head_str + KjString.str_Enter );


			// Search and check id == sec
			int	index;
			index	= _events.getIndex_wL( str );
			if( index != _events.NullIndex ){	
				return( changeInterval_noSync( str, intv_sec ));
			}
			if( intv_sec < 1 ){
				eLog( head_str + " ? sec=" + intv_sec );
				return( false );
			}
			index	= _events.add_wM( str );
			_plusSec.addNS_wL( index, intv_sec );
			_nextTick.addNS_wL( index, KjTime.Now );
			return( true );
		}catch( Exception ee ){
			eLog( head_str + ee.ToString() );
		}
		return( false );
	}
	public bool changeInterval_sync( string str, long intv_sec )
	{
		bool	res1;
		lock( SyncRoot ){
			res1	= changeInterval_noSync( str, intv_sec );
		}
		return( res1 );
	}
	/// <summary>
	/// Rules in order: an unknown name fails; a negative interval only clears the next tick to 0,
	/// which update_nextTick_noSync counts from now; an equal interval succeeds without change; a
	/// missing stored interval or a new one below 1 fails. After the replace, a pending next tick
	/// is cleared when the negated getDiff_tik2sec value is at least the new interval.
	/// </summary>
	private bool changeInterval_noSync( string str, long intv_sec )
	{
		string	head_str = "[changeInterval_noSync]["+str+"]";

		try{
			log( head_str + KjString.str_Enter );


			// Search and check id == sec
			int	index	= _events.getIndex_wL( str );
			if( index == _events.NullIndex ){	
				log( head_str + " id \"" + str + "\" NotFound" );
				return( false );
			}

			if( intv_sec < 0 ){
				_nextTick.replace_wL( index, 0 );
				log( head_str + " _nextTick clear only, idx="
							+ index );
				return( true );
			}
			long	lng	= _plusSec.getLong_wL( index );
			log( head_str + "idx=" + index + " prev_intv=" + lng );

			if( lng == intv_sec )	return( true );
			if( _plusSec.DefValue == lng
			|| intv_sec < 1
			){
				return( false );
			}
			if( ! _plusSec.replace_wL( index, intv_sec ) ){
				return( false );
			}
			log( head_str + " replaced, intv_sec=" + intv_sec );

			// NextTick need change ?
			long	lngNext	= _nextTick.getLong_wL( index );
			if( lngNext < 1 ){
						// specified 0 as _nextTick
				return( true );
			}
			long	interv	= -KjTime.getDiff_tik2sec( lngNext );
			if( interv >= intv_sec ){
				_nextTick.replace_wL( index, 0 );
				log( head_str + " _nextTick cleared" );
			}
			log( head_str + KjString.str_End );
			return( true );
		}catch( Exception ee ){
			eLog( head_str + ee.ToString() );

		}
		return( false );
	}
	/// <summary>
	/// Reads the interval inside the parentheses. For example, in "NOW(+10min)" the text between
	/// "(" and ")" is "+10min"; spaces, tabs and '+' are skipped, "min" is found, and 10 × 60 gives
	/// 600. Units are tried in the order min, day, sec, hour, and anything unparsed gives 86400.
	/// </summary>
	private int get_plusSec( string hhmmss )
	{
		int	ptime;
		// "NOW(+1MIN)"
		//
		KjString	ks	= new KjString( hhmmss );

		if(! ks.Divide( "(", null ) ){
			return( 86400 );
		}
		if( ks.isNOZLS_divLatter ){
			return( 86400 );
		}
		ks.useLatter();

		if( ! ks.Divide( ")", null ) ){
			return( 86400 );
		}
		if( ks.isNOZLS_divFormer ){
			return( 86400 );
		}
		ks.useFormer();

		ks.skip_theseChars( " \t+", true, null );
		if( ks.NOZLS )	return( 86400 );

		//Now Formated data is one of
		// 1MIN 1HOUR 1SEC 1DAY
		//-----------------
		if( ks.Divide( "min", "" ) ){
			ks.useFormer();
			// Each unit's preset equals one day (1440 min, 1 day, 86400 sec, 24 hour), so a number
			// that convertToInt32_hyper leaves unchanged yields 86400.
			ptime	= 1440;
			ks.convertToInt32_hyper( ref ptime );

			return( ptime *60 );
		}

		if( ks.Divide( "day", "" ) ){
			ks.useFormer();
			ptime	= 1;
			ks.convertToInt32_hyper( ref ptime );

			return( ptime *3600*24 );
		}


		if( ks.Divide( "sec", "" ) ){
			ks.useFormer();
			ptime	= 86400;
			ks.convertToInt32_hyper( ref ptime );
			return( ptime );
		}

		if( ks.Divide( "hour", "" ) ){
			ks.useFormer();


			ptime	= 24;
			ks.convertToInt32_hyper( ref ptime );

			return( ptime *3600 );
		}
		return( 86400 );
	}
	/// <summary>
	/// Registers one spec such as "NOW(+1hour)" or "03:00:00(+1day)" and returns its index. It
	/// returns -1 when there is no '(' or fewer than three ':' fields, -2 for an empty time part,
	/// -3 for an empty interval part and -4 when convTicksToYMDHMS returns null. A bare
	/// "14:30(+1hour)" therefore gives -1.
	/// </summary>
	public int reg_eventInterval_sync( string nameStr, string hhmmss, LSutil prevTm )
	{
		// Return	>=0: Success(index), <0: err.

		string	head_str = "[reg_eventInterval_sync]["+nameStr+"]";


		int	res;
		int	plusSec	= get_plusSec( hhmmss );

		KjString	ks	= new KjString( hhmmss );
		if(! ks.Divide( "(", null ) ){
			return( -1 );
		}

		// plusSec is already Gained.

		//--- Check NOW or not.
		KjString	ks2	= new KjString( ks.DivFormer );
		ks2.Trim( null, KjString.SpCrLfLrmChars );
		if( ks2.NOZLS ){	// no time?
			return( -2 );
		}

		KjString	ks3	= new KjString( ks.DivLatter );
		ks3.Trim( null, KjString.SpCrLfLrmChars );
		if( ks3.NOZLS ){	// no time?
			return( -3 );
		}


		// 1)   xxx(  NOW(+sec)    )
		//
		long	tmStart;
		// NOW starts from the tick stored for this name in prevTm, if there is one, and treats it
		// as a last run so one interval is added; otherwise it starts at the current time.
		if( ks2.Equals_igC( "NOW" ) ){
			if( prevTm == null ){
				return( reg_timeLimitHMS_sync( nameStr, KjTime.Now, plusSec, false ) );
			}
			// prevTm is OK.
			tmStart	= prevTm.getLong_byString_nM( nameStr, -1 );
			if( tmStart < 0 ){	// No previous data.
				return( reg_timeLimitHMS_sync( nameStr, KjTime.Now, plusSec, false ) );
			}
			// prev time was gotten.
			return( reg_timeLimitHMS_sync( nameStr, tmStart, plusSec, true ) );

			// Event evTicks isn't LocalTime but LacTime.
		}

		// 2)  xxx(  14:30   (+sec)    )
		//                   ^^^^       
		// 
		// 3)   xxx(  *:30     (+sec)  )
		// 4)   xxx(  **:30    (+sec)  )
		//                   ^
		//
		// 4)   xxx(  *:*:30   (+sec)  )
		// 5)   xxx(  **:**:30 (+sec)  )
		//
		// 7)   xxx(  HH:MM:34 (+sec)  )
		// 9)       "xxxx" "01:34" "(+60sec)"  ...it will be
		//    $$:45     =>  "xxxx" "???:45" "(+60sec)"
		// so it means $$:45 isn't MM:SS, but HH:SS


		int[]	 dmy = KjTime.convTicksToYMDHMS( -1 );
		if( dmy == null ){
			return( -4 );
		}

		// Wildcards choose the field to advance: "*:*:SS" or "**:**:SS" means the next minute at
		// second SS, "*:MM:SS" or "**:MM:SS" the next hour at MM:SS, and anything else today at
		// HH:MM:SS. The two-wildcard prefixes are tested first because "*:*:" also starts with
		// "*:".
		int	EventSecMin	= '*';
		if( hhmmss.StartsWith( "*:*:" ) ){	// 4
			EventSecMin	= 'm';
		}else if( hhmmss.StartsWith( "**:**:" ) ){	// 5
			EventSecMin	= 'm';
		}else if( hhmmss.StartsWith( "*:" ) ){ //3
			EventSecMin	= 'h';
		}else if( hhmmss.StartsWith( "**:" ) ){ //4
			EventSecMin	= 'h';
		}


		string[]	split_str = ks2.String.Split( new char[]{':'}, 5 );
		if( split_str == null || split_str.Length < 3 ){
			eLog( head_str + " HH:MM:SS format error. \"" + hhmmss + "\"" );
			return(-1);
		}
		// Indices 2 to 5 of dmy are used as day, hour, minute and second. For example, at 10:15:40
		// "*:*:05" gives 10:16:05 and "*:20:00" gives 11:20:00; an hour past 23 becomes 0 and adds
		// a day.
		if( EventSecMin == 'm' ){
			dmy[4] ++;
			if( dmy[4] > 59 ){
				dmy[4] =0;
				dmy[3]++;
			}
			if( dmy[3] > 23 ){ 
				dmy[3] =0;
				dmy[2] += +1;
			}
			KjString.convertToInt32_strict( split_str[2], ref dmy[5] );

		}else if( EventSecMin == 'h' ){

			dmy[3]++;
			if( dmy[3] > 23 ){ 
				dmy[3] =0;
				dmy[2] += +1;
			}
			KjString.convertToInt32_strict( split_str[1], ref dmy[4] );
			KjString.convertToInt32_strict( split_str[2], ref dmy[5] );

		}else{
			KjString.convertToInt32_strict( split_str[0], ref dmy[3] );
			KjString.convertToInt32_strict( split_str[1], ref dmy[4] );
			KjString.convertToInt32_strict( split_str[2], ref dmy[5] );
		}
		log( head_str +  " Got StartTime, ev="
			+ (char)EventSecMin + " "
			+ dmy[0] + ":"
			+ dmy[1] + ":"
			+ dmy[2] );

		// A time already past, such as 03:00:00 at noon, is passed on unchanged;
		// reg_timeLimitHMS_sync moves it forward.
		long	ticks = KjTime.convYMDHMS_to_Ticks( dmy, 0, DateTimeKind.Local );
		res	= reg_timeLimitHMS_sync( nameStr, ticks, plusSec, false );
		return( res );
	}
	/// <summary>
	/// Sets the next run to now plus sec and keeps the stored interval. Returns false if the name
	/// is unknown or has no interval; the registration itself takes the lock again separately.
	/// </summary>
	public bool reg_timeLimit_secAfter_sync( string nameStr, int sec )
	{
		long	tNext		= 0;
		long	plusSec	= 0;
		int	idx;
		lock( SyncRoot ){
			// Get previous plus Sec
			idx	= _events.getIndex( nameStr );
			if( idx == _events.NullIndex ){	
				return( false );
			}
			plusSec	= _plusSec.getLong( idx );
			if( _plusSec.DefValue == plusSec ){	
				return( false );
			}
			tNext	= KjTime.NowInSec + sec;
			tNext *= TimeSpan.TicksPerSecond; //Sec->Ticks
		}

		// Go with different TICK
		reg_timeLimitHMS_sync( nameStr, tNext, (int)plusSec, false );
		return( true );
	}
	/// <summary>
	/// Returns regEvent_sync's index, or -1 when plusVsec is below 1. With evTicks_isLacTime set,
	/// evTicks is a previous run and one interval is added first. Times in the future, at now, or
	/// up to 3 s in the past are registered as given.
	/// </summary>
	public int reg_timeLimitHMS_sync( string nameStr
		, long evTicks, long plusVsec
		, bool evTicks_isLacTime )
	{
		string	head_str = "[reg_timeLimitHMS_sync]["+nameStr+"]";
		log( head_str + KjString.str_Enter
			+ ", evTicks=" + evTicks.ToString()
			+ " (" + KjTime.convTicksToString( evTicks, "?" ) + ")"
			+ ", plusVsec=" + plusVsec
			+ ", LacMode=" + evTicks_isLacTime
		);


		if( plusVsec < 1 ){
			return( -1 );
		}
		long	nowTicks	= KjTime.Now;
		if( evTicks < 1 ){
			evTicks = nowTicks;
		}
		if( evTicks_isLacTime ){
			evTicks += KjTime.convSecToTicks( plusVsec );
		}

		// After Now Time
		//
		if( evTicks > nowTicks ){
			return( regEvent_sync( nameStr, evTicks, plusVsec ) );
		}

		// At the same time of NowTime

		if( evTicks == nowTicks ){
			int resIdx0	= regEvent_sync( nameStr, evTicks, plusVsec );
			return( resIdx0 );
		}

		// BEFORE Now Time ( after Few sec, behead of EVENT )
		//
		// adjust evTicks to the time after Now with plusSeconds
		long	tM	= evTicks + KjTime.convSecToTicks( 3 );	//3 sec offset
		if( tM >= nowTicks ){
			// NOW小数点少しイヤに早め
			return( regEvent_sync( nameStr, evTicks, plusVsec ) );
		}

		// Older times advance by whole intervals to the last slot still before now, trying steps
		// of 10^6 down to 10 intervals first so long gaps need few iterations. For example, start
		// 09:00, 3600 s and now 12:30 give 12:00, which is already due; rescheduling then moves it
		// to 13:00.
		tM	= evTicks;

		for( long	secDigit = 1000000;	secDigit >= 10;	secDigit /= 10 ){
			while( nowTicks > tM + KjTime.convSecToTicks( plusVsec ) * secDigit ){
				tM	+= KjTime.convSecToTicks( plusVsec )
						* secDigit;
			}
		}
		for( ;  nowTicks > tM  + KjTime.convSecToTicks( plusVsec );){
			tM	+= KjTime.convSecToTicks( plusVsec );
		}
		log( head_str +  " 過去時間で登録"
			+ ", tNxt=" + tM
			+ " (" + KjTime.convTicksToString( tM, "?" ) + ")"
		);

		int resIdx	= regEvent_sync( nameStr, tM, plusVsec );
		return( resIdx );

	}

		// -------------------------------------------------------
		// FILE related
		// -------------------------------------------------------
	public int registEvent_sync( string fname, string section, LSutil prevTm, bool init )
	{
		// With init, every event is dropped first. The file is then parsed outside this lock and
		// each spec takes its own lock, so a whole load is not atomic.
		lock( SyncRoot ){
			if( init ){
				init_TimeEvent_noSync();
			}
		}

		return( registEvent_sync( fname, section, prevTm ) );
	}
	private int registEvent_sync( string fname, string section, LSutil prevTm )
	{
		// Returns -1 if the file cannot be read, -2 if no line starts with "//" + section + " ", 0
		// if nothing follows that line, and otherwise the result of the last registration.
		string	head_str = "[registEvent_sync]";

		log( head_str + KjString.str_Enter
			+ ", fname=\"" + fname + "\" section=\"" + section + "\""
		);

		int	index1;
		int	index2;


		KjLog	fl	= new KjLog( fname );
		StringUtil	su	= fl.readFile_flags( KjLog.rMode.removeTop, 0 );
		if( su == null ){
			return( -1 );
		}
		string	str;

		string	sectionStr	= "//" + section +" ";
		// getTop(true) consumes lines, so the header and everything above it are gone and the loop
		// below starts right after the header.
		while( (str= su.getTop( true ))!=null ){
			if( str.StartsWith( sectionStr ) ){
				break;
			}
		}
		if( str == null ){
			eLog( head_str + " sectionKey \"" + sectionStr
				+ "\" NotFound"
			);
			return( -2 );
		}

		int	count	= su.count( 0 );	// renumbered from 0 after the lines taken above
		if( count < 1 ){
			return( 0 );
		}

		int	res		= 0;
		for(	index1 = 0;	index1 < count;	index1++ ){
			KjString	ks = su.getAsKjString( index1, true );
			if( ks == null )	break;

			// -----------------  check
			bool	endFlag	= false;
			string	get1	= ks.get_One( " \t", "; \t" );
			if( KjString.isNOZLS( get1 ) ){
				ks	= null;
			}else if( get1.StartsWith( "//---" ) ){
				endFlag	= true;
				ks	= null;
			}else if( ks.StartsWithChars( "#/" ) ){
				ks	= null;
			}
			if( endFlag ){	break;	}
			//=============
			for( ; ks != null ;  ){
				// A line is comma-separated with '"' quoting: field 0 is the event name and each
				// later field a spec. In backup, "NOW(+1hour)", "03:00:00(+1day)" both specs use
				// the same name, so the second replaces the first in regEvent_noSync. Lines with
				// fewer than two fields are ignored, and this loop runs at most once, acting as a
				// block that break can leave.
				StringUtil	bkt = ks.convToCSV(',','\"' );
				if( bkt == null || bkt.count() < 2 ){
					break;
				}
				int	bktLen	= bkt.Length;
				for( index2 = 1;  index2	< bktLen;  index2++ ){
					log( head_str + "[" + bkt[0] + "][" + index2 + "]" + " Registing \""
						+ bkt[index2] + "\""
					);
					res= reg_eventInterval_sync( bkt.getString( 0 ), bkt.getString( index2 ), prevTm );
					log( head_str + "["+bkt[0]+"]["+index2+"]" + " Regist OK \"" + bkt[index2] + "\", idx="
						+ res
					);
				}
				break;
			}
		}
		return(res);
	}
	/// <summary>
	/// Uses the same line format, but without searching for a section and without registering
	/// anything. Returns name to (time part, interval part) entries, and is empty when the file
	/// cannot be read or has no lines.
	/// </summary>
	public SSSutil readConfigFile( string	fname )
	{
		int	i;

		SSSutil	sss	= new SSSutil();
		log( "[readConfigFile] fname=\"" + fname + "\" " );


		KjLog	fl	= new KjLog( fname );
		StringUtil	su	= fl.readFile_flags( KjLog.rMode.removeTop, 0 );
		if( su == null ){
			return( sss );
		}
		int	count	= su.count();
		if( count < 1 ){
			return( sss );
		}
		for(	i = 0;	i < count;	i++ ){
			KjString	ks = su.getAsKjString( i, true );
			if( ks == null )	break;

			// -----------------  check
			bool	endFlag	= false;
			string	get1	= ks.get_One( " \t", "; \t" );
			if( KjString.isNOZLS( get1 ) ){
				ks	= null;
			}else if( get1.StartsWith( "//---" ) ){
				endFlag	= true;
				ks	= null;
			}else if( ks.StartsWithChars( "#/" ) ){
				ks	= null;
			}
			if( endFlag ){	break;	}
			//=============
			for( ; ks != null ;  ){
				StringUtil	bkt = ks.convToCSV(',','\"' );
				if( bkt == null || bkt.count() < 2 ){
					break;
				}
				int	bktLen	= bkt.Length;
				for( int	j = 1;  j < bktLen;  j++ ){
					log( "[readConfigFile]["+j+"]"
						+ "  Event \"" + bkt.getString(0)
						+  "\" \"" + bkt.getString(j)
						+ "\" registing... "
					);
					KjString	ks2 = new KjString( bkt.getString( j ) );
					KjString	ks3;
					// A spec containing "(" is split into the part before it and the rest, which
					// is trimmed of spaces, tabs and ')'; a spec without one gets "+1day" as its
					// interval part.
					if( ks2.Divide( "(", null ) ){
						ks3	= new KjString( ks2.DivLatter );
						ks3.Trim( "+1day", new char[]{ ' ', '\t', ')' } );
						ks2.useFormer();
						ks2.Trim( "NOW", new char[]{ ' ', '\t' } );
						sss.put_nM( bkt[0], ks2.String, ks3.String );
					}else{
						ks2.Trim( "NOW", new char[]{ ' ', '\t' } );
						sss.put_nM( bkt[0], ks2.String, "+1day" );
					}
				}
				break;
			}
		}
		return( sss );
	}

	public StringUtil getMaturedEvent_sync( bool setAgainYES )
	{
		StringUtil	res1;
		lock( SyncRoot ){
			res1	= getMaturedEvent_noSync( setAgainYES );
		}
		return( res1 );
	}
	/// <summary>
	/// Gets SyncRoot only through getMaturedEvent_sync. Each index from collectTimeOver_wL is
	/// popped with getTop and its name added to the result; with setAgain, its next tick is also
	/// recomputed. The result is empty when nothing is due.
	/// </summary>
	public StringUtil getMaturedEvent_noSync( bool setAgain )
	{
		string	head_str = "[getMaturedEvent_noSync]";
		StringUtil	resSU = new StringUtil();


		long	nowTicks=
			KjTime.Now;
		LongUtil	idxLong	= _nextTick.collectTimeOver_wL( 0 );
		int	count	= idxLong.Length;
		if( count < 1 ){
			return( resSU );
		}

		if( _log != null ){
			log( head_str + " Got matured events. count="
						+ idxLong.Length );
			idxLong.dump( _log );
		}
		int	idx;
		long	prevNextTime	= -1;
		for(;;){
			prevNextTime	= -1;
			idx 	= -1;
			if( ! idxLong.getTop( ref prevNextTime,  true, ref idx ) ){
				break;
			}
			resSU.put( _events.getString_wM( idx ) );
			if( setAgain ){
				update_nextTick_noSync( idx );
			}

		}
		return( resSU );
	}
	/// <summary>
	/// Overwrites the next due tick directly, without any interval logic; returns false for an
	/// unknown name.
	/// </summary>
	public bool set_nextTick_sync( string id, long ticks_accessed )
	{
		int	index;
		bool res;

		lock( SyncRoot ){
			index	= _events.getIndex_wL( id );
			if( index == _events.NullIndex ){	
				res= false;
			}else{
				res = _nextTick.replace_wL( index, ticks_accessed );
			}
		}
		return( res );
	}
	/// <summary>
	/// The next run is the previous run plus the interval. If that is still not after now,
	/// IncrementalAdjust steps on whole intervals to keep the phase (e.g. 10:00 with 600 s at 10:25
	/// gives 10:30); otherwise it is now plus the interval. A cleared (0) tick counts from now. An
	/// interval below 1 is treated as 1 second.
	/// </summary>
	private long update_nextTick_noSync( int index )
	{
		string	err_str	= "[update_nextTick_noSync]["+index+"]";


		DateTime	dT	= DateTime.Now;
		long	curTicks	= dT.Ticks;


		long	speci_ptime	= _nextTick.getLong_wL( index );
		long	plus_sec	= _plusSec.getLong_wL( index );

		if( plus_sec < 1 ){
			eLog( err_str + " _plusSec.getLong_wL(" + index + ") returned " + plus_sec );
			plus_sec	= 1;
		}
		long	plusTicks	= KjTime.convSecToTicks( plus_sec );

		// sum of every plusTIcks.
		long	asignTicks	= ( speci_ptime < 1 ? curTicks : speci_ptime ) + plusTicks;

		if( asignTicks <= curTicks ){
			if( IncrementalAdjust ){
				while( asignTicks <= curTicks ){
					asignTicks	+= plusTicks;
				}
			}else{	// newly
				asignTicks	= KjTime.Now + plusTicks;
			}
		}

		_nextTick.replace_wL( index, asignTicks );


		if( _log != null ){
			string[]	sa	= KjTime.convTicksToString( asignTicks, "//", "::" );
			log( err_str + " \"" + _events.getString_wM( index )
				+ "\" NextTime: "
				+ sa[0] + " " + sa[1]
			);
		}
			
		return( asignTicks );

	
	}
}
}
