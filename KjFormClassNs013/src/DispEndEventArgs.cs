/*
 * Event arguments carrying one boolean, set by the constructor, that handlers read through
 * Checked.
 */
using System;

namespace KjFormClassNs {

    /// <summary>
    /// 表示終了時のイベントハンドラのパラメータ
    /// </summary>
    public class DispEndEventArgs :  EventArgs {
        /// <summary>
        /// Protected, so only subclasses can change it after construction.
        /// </summary>
        protected bool _checked;       //表示終了時のポップアップウィンドウのチェック状態

        public DispEndEventArgs(bool     checkState) {
            _checked = checkState;
        }

        public bool Checked {
            get { return _checked; }
        }
    }
}
