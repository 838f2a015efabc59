using System;
using System.Runtime.InteropServices;

using TorveNix;

namespace RenleLor;

/// <summary>
/// ShellFile API wrapper class
/// </summary>
public class ShellFile
{
    //親Windowのハンドル
    private IntPtr _winHdl;

    /// <summary>
    /// SHFileOperation関数を使用して、指定したファイル操作
    /// </summary>
    /// <param name="lpFileOp">ShFileOper構造体</param>
    /// <returns>0 = 成功、0以外 = 失敗  </returns>
    [DllImport("Shell32.dll",
   SetLastError = false,
   CharSet = CharSet.Unicode,
   EntryPoint = "SHFileOperationW")]
    public static extern int SHFileOperation(ref ShFileOper lpFileOp);

    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="winHdl">親Windowのハンドル</param>
    public ShellFile(IntPtr winHdl)
    {
        _winHdl = winHdl;
    }

    /// <summary>
    /// 削除用のShFileOper構造体を作成
    /// </summary>
    /// <param name="files">削除するファイルの一覧</param>
    /// <returns>ShFileOper構造体</returns>
    public ShFileOper getParam_Delete(StringUtil files)
    {
        ShFileOper param = new ShFileOper();
        // The owner window for the progress and error dialogs. IntPtr.Zero leaves them without an
        // owner.
        param.hwnd = _winHdl;
        param.wFunc = OperMode.Delete;
        //ファイル名をNULL区切りで連結し、末尾をNULL２つで終える
        param.pFrom = files.get_connectedValue("\0", true) + '\0';
        // A delete has no destination. pTo is marshaled as a null pointer.
        param.pTo = null;
        // NoErrorUI and NoConfirmation mean a failed or protected file gives no prompt. The caller
        // learns of it only through the return value and fAnyOperationsAborted.
        param.fFlags = OpFlags.NoErrorUI | OpFlags.SimpleProgress | OpFlags.NoConfirmation;
        param.fAnyOperationsAborted = false;
        param.hNameMappings = IntPtr.Zero;
        param.lpszProgressTitle = "Deleting now...";
        return param;
    }

    //SHFileOperation関数のパラメータです。
    public struct ShFileOper	//ﾓｰﾄﾞ,ｺﾋﾟｰ先ﾌｧｲﾙ名,ｺﾋﾟｰ元ﾌｧｲﾙ名
    {
        public IntPtr hwnd;		//親Window
        public OperMode wFunc;		//処理の種類
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pFrom;	//処理前のパス名
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pTo;		//コピー時・移動時・リネーム先	
        public OpFlags fFlags;		//処理のフラグ
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted; 	//ユーザーが中止した場合にtrueが返る
        public IntPtr hNameMappings;	//名前再変更結果へのハンドル
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszProgressTitle;	//ダイアログボックスのタイトル名		
    }

    //コピー処理のフラグ
    public enum OpFlags : ushort
    {
        MULTIDESTFILES = 0x0001, 	//pToが複数の宛先ファイルを指定する
        ConfirmMouse = 0x0002, 	//未使用
        Silent = 0x0004,		//ダイアログ・ボックスの進行状態をSHFileOperationから返さない
        RenameOnCollision = 0x0008,	//同名のファイルがある場合、"filename(n)"に名前を変更
        NoConfirmation = 0x0010,	//すべての確認に「はい」と応答する
        WantMappingHandle = 0x0020,	//名前が変更された場合、hNameMappingsにマッピングハンドルを返す
        AllowUndo = 0x0040,		//可能ならアンドゥ情報を保持する(削除時はごみ箱へ)
        FilesOnly = 0x0080,		//pFrom.= \*.dat(すべてのファイルで，ディレクトリは処理しない)
        SimpleProgress = 0x0100,	//プログレス・ダイアログのユーザーインターフェースにファイル名やアニメーションを表示しない
        NoConfirmMkdir = 0x0200,	//ユーザーの確認が必要な場合、それを抑制し、デフォルトのアンサーをとる
        NoErrorUI = 0x0400,		//エラー発生時にファイルの情報やエラーメッセージをユーザーへ見せない
        NoCopySecurityAttribs = 0x0800,	//セキュリティ属性をファイルにコピーしない
        NoRECURSION = 0x1000,     //ﾃﾞｨﾚｸﾄﾘの再帰処理しない
        NO_CONNECTED_ELEMENTS = 0x2000,	//関連付けられたファイル(接続要素)を操作しない
        WANTNUKEWARNING = 0x4000,  //IEが使用する、ユーザに完全削除を警告
        NORECURSEREPARSE = 0x8000  //リパースポイントを再帰処理しない
    }

    public enum OperMode : uint   	//"operation to peform"、ファイルに何を行うか
    {
        Move = 0x0001,		//移動
        Copy = 0x0002,		//コピー
        Delete = 0x0003,	//削除
        Rename = 0x0004		//リネーム
    }
}
