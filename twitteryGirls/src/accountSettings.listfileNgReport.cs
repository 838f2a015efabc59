/*
 * Follows users read from a list file for one account, and builds per-thread reports of one-way
 * follows that are on the account's follow NG list; it also launches an account suspension check
 * on a background thread. The follow routine loads the file into an index-keyed table, then draws
 * entries at random until a limit or a stop flag ends the run. The NG-list report splits all
 * accounts round-robin over ten worker threads. The shared counter
 * onewayFollowingNgUsers_checkingNow is set to ten at launch; each worker decrements it, and any
 * nonzero value blocks a new launch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using TorveNix;
using oAuthTwit;
using KjFormClassNs;

namespace twitteryGirls
{
//--------------------------------------------------------
public partial class accountSettings
{
  //--------------------------------------------------------
  //friendships/create, Lock状態フラグあり
  private string autoMaintenance_addFollowsByListfile(
    AccountContainer ac,
    ref twUsersShow myInf, // my information class, you should use Before call.  
    int followedCount,
    int removedCount,
    int eInfMode,
    string fname, // fullpath
    out int addCount)
  {
    const string tag="[autoMaintenance_addFollowsByListfile]";
    string ret;
    addCount=0;
    try{
      if(twGirlsForm.DebugNow) log(tag+KjString.str_Enter);
      //
      Hashtable users=new Hashtable();
      int userCount=0; // 追加予定ユーザ数
      //---------------
      KjLog kLog=new KjLog(fname, false);
      if(!kLog.readText_open())
        return KjString.NG_PREFIX+"NoFile: "+fname;
      string line;
      // Each usable line becomes one candidate; lines under three characters and lines starting
      // with '#' or '/' are skipped as comments.
      while((line=kLog.ReadLine())!=null){
        if(line.Length<3) continue;
        KjString kLine=new KjString(line);
        if(kLine[0]=='#') continue;
        if(kLine[0]=='/') continue;
        kLine.Trim(null, ScreenNameFilter.TrimCharsForScrname);
        // Keeps only the text before the first trim character, so anything after the screen name
        // on that line is dropped.
        line=kLine.substringUntil(0, ScreenNameFilter.TrimCharsForScrname, null, true);
        if(line.Length<3) continue;
        try{
          // Keys are consecutive integers from 0, which the random draw below relies on.
          users[userCount]=line;
          userCount++;
        }catch{}
      }//end 内容ループ
      kLog.Close();
      //---------------
      if(users.Count<1)
        return KjString.NG_PREFIX+"EmptyFile: "+fname;
      if(twGirlsForm.DebugNow)
        log(tag+" \""+fname+"\" "+users.Count+"件");
      //---
      int followable=myInf.get_followableCount(0, followedCount-removedCount);
      if(followable<=30)
        return KjString.OK_PREFIX+"NoRoom:<=30:";
      followable-=30;
      if(followable>960) followable=960;
      if(twGirlsForm.DebugNow) log(tag+" followable="+followable);
      //--------------
      // フォローとフォロワーの一覧を得る(注意:フォロー中 は 一覧取得する時に何個足りないかがわかるだけ、　フォロワー は もうどうしようもない)
      int followingCount=followedCount-removedCount;
      Hashtable ref_info;
      Hashtable ers_info; // all followers
      Hashtable ing_info; // all follows
      ret=get_OnewayFollowingTable_cft(
        ac.LongName, ref myInf, followingCount, 0,
        out ref_info,
        out ers_info, out ing_info, false);
      log(tag+" get_OnewayFollowingTable_cft() returned "+ret);
      if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
        return KjString.NG_PREFIX+"TBL-E:"+ret;
      int FollowersCount=myInf.xml_FollowersCount;
      // The profile's friend count is adjusted by this session's follows and removals so it
      // matches the live state.
      int FriendsCount=myInf.xml_FriendsCount+followedCount-removedCount;
      bool Fention431=false;
      bool Fention401=false;
      bool bDayLimit    =false; // 今日これ以上のフォローをしない(1000人規模の人の状態を更新するとTL沼になるから)
      bool bMaxFollowers=false; // フォロワーが「最大」を超えている
      // Half the daily limit, e.g. 100 per day allows at most 50 follows in this run.
      int limitAtOnce=ac.AutoMaintenance_addLimitPerDay>>1; // 一度に追加できる件数
      bool bLimitAtOnce =false; // 一度に追加できる件数に達した
      bool fileEOF      =false;
      int NGLskipped=0;
      int checkedCount=0;
      int DayLimitSkip=0;

      Hashtable retryBuff=null;
      string logBuff=null;     // ログバッファ
      string lastUser=null;
      Random rnd=new Random(KjTime.hmsmTime());
      int randMin=0;
      // Random.Next excludes its upper bound, so keys are drawn from randMin up to Count-1.
      int randMax=users.Count;
      while(users.Count>0){
        if(randMax<randMin){ fileEOF=true; break; }
        int key=-1;
        string u1=null;
        // Draws again until it hits a key still in the table; removed keys return null from the
        // Hashtable.
        for(int i=0; i<int.MaxValue; i++){
          key=rnd.Next(randMin, randMax);
          u1=null;
          try{ u1=users[key] as string; }catch{}
          if(u1!=null) break;
        }
        if(u1==null){ fileEOF=true; break; }
        try{ users.Remove(key); }catch{}
        lastUser=u1;
        if(twGirlsForm.DebugNow)
          log(tag+" tg_scrname="+u1+" (users.Count="+users.Count+" rand_key="+key+")");
        // Drawing the lowest remaining key moves the lower bound up, so the range shrinks as the
        // front is used; other keys just leave gaps that the retry loop skips.
        if(key==randMin){
          randMin++;
        }else if(key==randMax){
          randMax--;
        }else{
          // リストから削って中抜けをつくる
        }
        if(u1.Length>=3){
          checkedCount++;
          //
          if(_f1.FollowToday.ReadCount_followTarget(u1, ref logBuff)>=5){
            if(twGirlsForm.DebugNow) log(tag+" DayLimit, @"+u1+" count="+_f1.FollowToday.ReadCount_followTarget(u1, ref logBuff));
            DayLimitSkip++;
          }else if(ac.AutoMaintenance_addLimitPerUser<=FollowersCount){
            if(twGirlsForm.DebugNow) log(tag+" AddLimit for @"+ac.ScreenName+", Already folowed by "+FollowersCount+" users");
            bMaxFollowers=true;
          }else if(_f1.FollowToday.ReadCount_followToday(ac.ScreenName, ref logBuff)>=ac.AutoMaintenance_addLimitPerDay){
            if(twGirlsForm.DebugNow) log(tag+" DayLimit for @"+ac.ScreenName+" count="+_f1.FollowToday.ReadCount_followToday(ac.ScreenName, ref logBuff));
            bDayLimit=true;
          }else{
            //
            string res2=friendships_create_wrapper(ac, u1, eInfMode,
              ref logBuff, ing_info, ref FriendsCount,
              FollowersCount,
              ref addCount, MsgMode.None, ref retryBuff);
            if(twGirlsForm.DebugNow) log(tag+" friendships_create_wrapper() returned "+res2);
            if(res2.StartsWith(KjString.NG_PREFIX+"MAX:", StringComparison.Ordinal))
              Fention431=true;
            if(res2.StartsWith(KjString.NG_PREFIX+"401:", StringComparison.Ordinal))
              Fention401=true;
            if(res2.StartsWith(KjString.NG_PREFIX+"NGL:", StringComparison.Ordinal))
              NGLskipped++;
          }
        }
    
        //===================================
        // (チェック済みのため成功数が指数)
        if(addCount>=followable)
          break;
        if(addCount>=limitAtOnce){
          bLimitAtOnce=true;
          break;
        }
        // Any limit flag, an auth failure, or an external interrupt request ends the run.
        if(Fention431 || Fention401 || bDayLimit || bMaxFollowers || autoMaintenance_interrupt)
          break;
        //===================================
      }//end ユーザループ
      if(users.Count<1) fileEOF=true;
      //---------------
      //===================================
      // フォロー
      if(addCount>0){
        //--------------------
        _f1.Env.Reg.setAppend("follow.add_by_listfile", fname, true, 64);
        //---
        string msg=null;
        if(Fention431 || bDayLimit){
          msg="アカウント「"+ac.LongName+"」にフォローを "+addCount+"件 新規追加しました。(合計："+FriendsCount+"件)";
        }
        if(Fention431){
          if(msg!=null) msg+=KjString.CrLf; else msg="";
          msg+="(※追加上限に達して終了しました)";
        }
        if(bDayLimit){
          if(msg!=null) msg+=KjString.CrLf; else msg="";
          msg+="(※アカウント「"+ac.LongName+"」は、本日の追加上限("+ac.AutoMaintenance_addLimitPerDay+"件)に達しています)";
        }
        if(bMaxFollowers){
          if(msg!=null) msg+=KjString.CrLf; else msg="";
          msg+="(※アカウント「"+ac.LongName+"」は、既に "+ac.AutoMaintenance_addLimitPerUser+"件 以上のユーザーからフォローされています)";
        }
        if(bLimitAtOnce){
          // Stores the time the per-run cap was reached on the account.
          ac.AddLimitAtOnceTicks=KjTime.Now;
          if(msg!=null) msg+=KjString.CrLf; else msg="";
          msg+="(※一度にfollowできる件数は "+limitAtOnce+"件 に制限しています)";
        }
        //---
        _f1.showUserMessage_cft(msg, ac.LongName+": Followed "+addCount+" users by \""+fname+"\"", false);
      }else{
        // With no follows the message lists every cause found, including list exhaustion.
        string msg="アカウント「"+ac.LongName+"」に新規追加されたフォローはありません。(合計："+FriendsCount+"件)";
        if(Fention431) msg+=KjString.CrLf+"(※既に追加上限に達しています)";
        if(bDayLimit ) msg+=KjString.CrLf+"(※本日の追加上限("+ac.AutoMaintenance_addLimitPerDay+"件)に達しています)";
        if(bMaxFollowers)msg+=KjString.CrLf+"(※既に "+ac.AutoMaintenance_addLimitPerUser+"件 以上のユーザーからフォローされています)";
        if(NGLskipped>0) msg+=KjString.CrLf+"(※フォローNGリストにより "+NGLskipped+"件 がスキップされています)";
        if(fileEOF) msg+=KjString.CrLf+"(※ファイル終端に達しています: (最終="+lastUser+") File="+fname+")";
        _f1.showUserMessage_cft(null, msg, false);
      }
      //===================================

      ret=ac.followNgUser_Save(true);
      ret=ac.followedTicks_Save(true);
      //-------------
      string result2=KjString.OK_PREFIX;
      if(Fention431) result2+=("MAX:");
      if(bDayLimit) result2+=("DayLimit:");
      if(bMaxFollowers) result2+=("Over"+ac.AutoMaintenance_addLimitPerUser+":");
      if(fileEOF) result2+=("EOF:");
      // The result is the OK prefix, the flags that ended the run and the counts, e.g.
      // "MAX:DayLimit: (checked=40...".
      result2+=" (checked="+checkedCount+"[件] NGL-skip="+NGLskipped+"[件] dLimit-skip="+DayLimitSkip+"[件] followers="+FollowersCount+")";
      if(twGirlsForm.DebugNow) log(tag+KjString.str_End+" ("+result2+")");
      return result2;
    }catch(Exception ex){
      eLog(tag+ex.ToString());
      // Any exception becomes an NGEX-prefixed result, so callers test the prefix rather than
      // catching.
      return KjString.NGEX_PREFIX+ex.ToString();
    }//end try
  }//end

  //--------------------------------------------------------
  private string onewayFollowingNgUsers_getUsers(AccountContainer ac, out twUsersShow myInf, out Hashtable ng_info)
  {
    string tag="[onewayFollowingNgUsers_getUsers]["+ac.LongName+"]";
    myInf=null;
    ng_info=null;
    try{
      if(twGirlsForm.DebugNow) log(tag+KjString.str_Enter);
      //--------------
      // フォローとフォロワーの一覧を得る(注意:フォロー中 は 一覧取得する時に何個足りないかがわかるだけ、　フォロワー は もうどうしようもない)
      Hashtable ref_info;
      Hashtable ers_info; // all followers
      Hashtable ing_info; // all follows
      // Fetches the follow, follower and one-way tables once with no expected counts.
      string ret=get_OnewayFollowingTable_cft(ac.LongName , ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
      log(tag+" get_OnewayFollowingTable_cft() returned "+ret);
      if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
        return KjString.NG_PREFIX+"TBL-E:"+ret;
      //---
      int err,border;
      log(tag+"[Step1] ref_info="+ref_info.Count+"件, ing_info="+ing_info.Count+"件, ers_info="+ers_info.Count+"件");
      // Used as a guarded block: each pass breaks or returns, and it is skipped when the profile
      // count is negative.
      while(myInf.xml_FriendsCount>=0){
        err=myInf.xml_FriendsCount-ing_info.Count;
        if(err<0) err=-err;
        // The first tolerance is 2.5% with integer division, e.g. 1000 friends allows 25 missing;
        // under 40 friends it allows none.
        border=(myInf.xml_FriendsCount*25/1000);
        if(err<=border)
          break;
        ret=tag+" ? ing_info件数, FriendsCount="+myInf.xml_FriendsCount+" ing_info.Count="+ing_info.Count;
        log(ret);
        if(twGirlsForm.DebugNow)
          System.Windows.Forms.MessageBox.Show(ret);
        // After a short pause the tables are fetched once more and accepted within 3% (30 of
        // 1000); otherwise the account is reported as UnMatch.
        Thread.Sleep(30);
        ret=get_OnewayFollowingTable_cft(ac.LongName , ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
        log(tag+" get_OnewayFollowingTable_cft() returned "+ret);
        if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
          return KjString.NG_PREFIX+"TBL-E:"+ret;
        err=myInf.xml_FriendsCount-ing_info.Count;
        if(err<0) err=-err;
        border=(myInf.xml_FriendsCount*3/100);
        if(err<=border)
          break;
        return KjString.NG_PREFIX+"UnMatch: FriendsCount="+myInf.xml_FriendsCount+" DataCount="+ing_info.Count;
      }//end while
      //---
      log(tag+"[Step2] ref_info="+ref_info.Count+"件, ing_info="+ing_info.Count+"件, ers_info="+ers_info.Count+"件");
      // Same two-stage check for followers, against the tables from the latest fetch.
      while(myInf.xml_FollowersCount>=0){
        err=myInf.xml_FollowersCount-ers_info.Count;
        if(err<0) err=-err;
        border=(myInf.xml_FollowersCount*25/1000);
        if(err<=border)
          break;
        ret=tag+" ? ers_info件数, FollowersCount="+myInf.xml_FollowersCount+" ers_info.Count="+ers_info.Count;
        log(ret);
        if(twGirlsForm.DebugNow)
          System.Windows.Forms.MessageBox.Show(ret);
        Thread.Sleep(30);
        ret=get_OnewayFollowingTable_cft(ac.LongName , ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
        log(tag+" get_OnewayFollowingTable_cft() returned "+ret);
        if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
          return KjString.NG_PREFIX+"TBL-E:"+ret;
        err=myInf.xml_FollowersCount-ers_info.Count;
        if(err<0) err=-err;
        border=(myInf.xml_FollowersCount*3/100);
        if(err<=border)
          break;
        return KjString.NG_PREFIX+"UnMatch: FollowersCount="+myInf.xml_FollowersCount+" DataCount="+ers_info.Count;
      }//end while
      //---
      log(tag+"[Step3] ref_info="+ref_info.Count+"件, ing_info="+ing_info.Count+"件, ers_info="+ers_info.Count+"件");
      //--
      if(ref_info.Count<1)
        return KjString.OK_PREFIX+"NOF:";
      // The one-way table is filtered against the account's NG list; a null result means none are
      // on it.
      ng_info=ac.collect_followNgUsers(ref_info);
      if(ng_info==null)
        return KjString.OK_PREFIX+"NOF-FNL:";
      //--------------
      if(twGirlsForm.DebugNow) log(tag+KjString.str_End);
      return KjString.OK_PREFIX;
    }catch(Exception ex){
      eLog(tag+ex.ToString());
      return KjString.NGEX_PREFIX+ex.ToString();
    }//end try
  }//end

  //--------------------------------------------------------
  private string onewayFollowingNgUsers_checkAllAcounts(StringUtil su, ref StringBuilder log)
  {
    try{
      if(log==null) log=new StringBuilder();
      if(su==null || su.Length<1)
        return KjString.NG_PREFIX+"NoAccounts";
      //
      string scrname;
      // Takes names until getTop returns null; names with no matching account are skipped.
      while((scrname=su.getTop(true))!=null){
        twUsersShow myInf=null;
        AccountContainer ac=_f1.MyAccounts.get_AccountContainer_alt(scrname, false);
        if(ac==null) continue;
        log.Append(ac.LongName+KjString.CrLf);
        // ng_info stays null on every early return, which the report below treats as no matches.
        string res=onewayFollowingNgUsers_getUsers(ac, out myInf, out Hashtable ng_info);
        log.Append("result: "+res);
        var tmp="description: 片方向フォローしていて、フォローNGリストにあるユーザーは";
        if(ng_info==null){
          tmp+="ありません。"+KjString.CrLf;
          log.Append(tmp);
        }else{
          tmp+=" "+ng_info.Count+"件 です。"+KjString.CrLf;
          log.Append(tmp);
          // Keys are the screen names; their descriptions are not written to the report.
          foreach(object key in ng_info.Keys){ // name=>description
            log.Append(key as string);
            log.Append(KjString.CrLf);
          }//end for
        }//end if
        log.Append(KjString.CrLf);
        // Saves the NG list after each account, whatever the result.
        ac.followNgUser_Save(true);
        //--
        _f1.showUserMessage_cft(ac.LongName+KjString.CrLf+tmp, ac.LongName+": "+tmp, true);
      }//end while
      //
      return KjString.OK_PREFIX;
    }catch(Exception ex){
      return KjString.NGEX_PREFIX+ex.ToString();
    }
  }//end func

  //--------------------------------------------------------
  private void onewayFollowingNgUsers_cft()
  {
    const string tag="[onewayFollowingNgUsers_th]";
    try{
      log(tag+KjString.str_Enter);
      //=====================================
      if(onewayFollowingNgUsers_checkingNow.Value!=0){
        System.Windows.Forms.MessageBox.Show(_f1, "現在処理中です… (working "+onewayFollowingNgUsers_checkingNow.Value+" threads)");
        return;
      }
      //-----------------------------------------------
      int threadUsage=10; // th
      // Set before the split so a second click is blocked at once; reset to zero on every early
      // exit.
      onewayFollowingNgUsers_checkingNow.Value=threadUsage;
      StringUtil su=_f1.MyAccounts.get_MyLongnameList();
      if(su==null || su.Length<1){
        _f1.showUserMessage_cft("アカウントが登録されていません。", "Account Error", true);
        onewayFollowingNgUsers_checkingNow.Value=0;
        return;
      }//end if
      StringUtil[] arr=new StringUtil[threadUsage];
      for(int i=0; i<threadUsage; i++)
        arr[i]=new StringUtil();
      string scrname;
      int idx=0;
      // Round-robin split, e.g. 23 accounts give three each to threads 0 to 2 and two to threads 3
      // to 9.
      while((scrname=su.getTop(true))!=null){
        arr[idx].add(scrname);
        idx++; if(idx>=threadUsage) idx=0;
      }
      //-----
      for(int i=0; i<threadUsage; i++){
        Threader th=new Threader(onewayFollowingNgUsersWork_th,
          arr[i], i
        );
        th.priority=-2;
        th.go();
      }//end for
      //=====================================
      log(tag+KjString.str_End);
    }catch(Exception ex){
      onewayFollowingNgUsers_checkingNow.Value=0;
      eLog(tag+ex.ToString());
      if(twGirlsForm.DebugNow)
        System.Windows.Forms.MessageBox.Show(tag+ex.ToString());
    }//end try
  }//end func


  //--------------------------------------------------------
  private void onewayFollowingNgUsersWork_th(object[] prms)
  {
    string tag="[onewayFollowingNgUsersWork_th]";
    bool counted=false;
    try{
      StringUtil su=prms[0] as StringUtil;
      // prms holds the account list and the thread index, in the order passed at launch.
      int suIdx=(int)prms[1];
      tag+="[suIdx="+suIdx+"]";
      log(tag+KjString.str_Enter);
      //============================
      StringBuilder sb=new StringBuilder();
      if(su!=null && su.Length>0){
        string res=onewayFollowingNgUsers_checkAllAcounts(su, ref sb);
        log(tag+" onewayFollowingNgUsers_checkAllAcounts() returned "+res);
      }else{
        sb.Append("OK (Empty Thread)");
      }
      //------------
      // log file
      string fname=KjDir.DesktopDirectory+"\\OneWay NG Following Users (Thread "+suIdx+").txt";
      // Any earlier report with the same thread number is kept as a .bak file before a new one is
      // written.
      KjFile.Rename(fname, fname+".bak", true);
      KjLog lg=new KjLog(fname, false);
      lg.writeText_openAfresh();
      lg.writeText_one(sb.ToString());
      lg.Close();
      //------------
      // + message
      _f1.showUserMessage_cft(
        "["+suIdx+"] ファイル「"+lg.FileName+"」に、こちらから片方向フォローしていて、かつ、フォローNGリストにあるユーザーの一覧を出力しました。",
        "Output is: \""+lg.FileName+"\"", false
      );
      //------------
      _f1.Env.execWebApp(lg.FileName);
      // Decrements the shared counter; the thread that brings it below one reports that all checks
      // are done.
      int restCount=onewayFollowingNgUsers_checkingNow.addAndRead(-1, 0, 9999);
      counted=true;
      if(restCount<1)
        _f1.showUserMessage_cft("片方向フォローの、フォローNGリストチェックが全て終了しました。", "One-Way following - follow NG list check is completed.", false);
      //==================================
      log(tag+KjString.str_End);
    }catch(Exception ex){
      if(!counted) onewayFollowingNgUsers_checkingNow.addAndRead(-1, 0, 9999);
      eLog(tag+ex.ToString());
      if(twGirlsForm.DebugNow)
        System.Windows.Forms.MessageBox.Show(tag+ex.ToString());
    }//end try
  }//end func

  //====================================================
  // サスペンドチェック

  public void suspendChecker_launch()
  {
    try{
      // Runs the check on a low-priority thread and swallows launch errors.
      Threader th=new Threader(suspendCheckerWork_th,
        ""
      );
      th.priority=-2;
      th.go();
    }catch{}
  }//end func

  private void suspendCheckerWork_th(object[] prms)
  {
    const string tag="[suspendCheckerWork_th]";
    try{
      log(tag+KjString.str_Enter);
      StringBuilder detail=null;
      string ret=suspendChecker_cft(out int scountAtd, out int scountErr, out int scountOk, ref detail);
      log(tag+" suspendChecker_cft() returned "+ret);
      // scountAll counts every failed account, so scountAtdOnly equals scountAtd; e.g. 2
      // temporary, 1 suspended and 7 OK give "Error at 3 Accounts" out of 10.
      int scountAll=scountAtd+scountErr;
      int scountTotal=scountAll+scountOk;
      string msg=null;
      string msg2="Account Check is Completed: ";
      if(scountAll!=0){
        msg="";
        int scountAtdOnly=scountAll-scountErr;
        if(scountAtdOnly>0)
          msg+=( scountAtdOnly+ "件のアカウントで一時的なエラーです。");
        if(scountErr>0)
          msg+=( scountErr+ "件のアカウントが凍結されています。");
        msg+=( scountOk+ "件のアカウントが正常です。(全 "+scountTotal+"件)");
        msg2+=( "Error at "+scountAll+" Accounts" );
      }else{
        msg="サスペンドチェックが完了しました (全 "+scountTotal+"件)。";
        msg2+="OK";
      }
      // detail must be non-null after suspendChecker_cft returns, or ToString throws and the catch
      // only logs it.
      KjMessageBox.execBy_DLG(_f1, _f1.Env, "ok", msg2, msg,"Detail Info", detail.ToString());
      //==================================
      log(tag+KjString.str_End);
    }catch(Exception ex){
      eLog(tag+ex.ToString());
    }//end try
  }//end func




}//end class

//--------------------------------------------------------
}//end namespace
