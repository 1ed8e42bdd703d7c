/*
 * Lets the user edit the settings of one live session: display fonts and comment speed, the end
 * time, the polling and next-thread options of the 2ch board, hiding of AA posts, per-session NG
 * entries and the graph view. The constructor fills the font lists, then setOptionDlg and
 * setGraphOption copy the shared OptionInfo and RealiveHistory values into the controls.
 * BtnOkClick checks the entries and, only when all pass, calls setOptionInfo, which writes the
 * controls back into those same objects. So Cancel leaves them unchanged, except
 * realiveHistory.isGraphOption, which is set at load. The NG buttons change only the list view
 * until OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay
{
	/// <summary>
	/// 実況設定ダイアログです。
	/// </summary>
	public partial class RealiveOptionDlg : System.Windows.Forms.Form
	{
        // モード区分
        public const int mode_realive = 0; // 実況
        public const int mode_edit = 1;    // 編集
        #region private 変数
		/// <summary>
		/// Shared with the caller and written into directly by setOptionInfo, so an accepted dialog
		/// changes the caller's settings with nothing to copy back.
		/// </summary>
		private OptionInfo optionInfo = null;
		/// <summary>
		/// The session being configured: its medium, run mode, schedule, start time and NG list all
		/// come from here, and setOptionInfo writes the schedule and NG list back.
		/// </summary>
		private RealiveHistory realiveHistory = null;
		/// <summary>
		/// Number of NG entries when the dialog opened; set in setOptionDlg and passed to each
		/// NGBox.
		/// </summary>
		private int openNgCount = 0;
		#endregion
        /// <summary>
        /// Set by any accepted add or edit and by any delete, even if OK is never pressed; nothing
        /// here clears it again.
        /// </summary>
        public bool ngModifyFlg { get; private set; }
        /// <summary>
        /// Passed with optionInfo to ShareCodeUtils.isShareLevel3, which decides whether the graph
        /// controls are enabled and saved.
        /// </summary>
        public DateTime orderStartDate { get; set; }

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        public RealiveOptionDlg( RealiveHistory realiveHistory, OptionInfo optionInfo, DateTime orderStartDate )
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
            // Assigned before init() because setGraphOption, reached through init, already reads
            // orderStartDate and the two shared objects.
            this.orderStartDate = orderStartDate;
			this.optionInfo = optionInfo;
			this.realiveHistory = realiveHistory;
            this.ngModifyFlg = false;
			init();
        }

        /// <summary>
        /// DLGの初期起動処理です。
        /// </summary>
        private void init()
		{
            // The three font combos use DropDownList style, so they must hold every installed
            // family before setOptionDlg assigns the stored font names through Text.
            System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection();
            System.Drawing.FontFamily[] ff = ifc.Families;
            foreach (FontFamily f in ff)
            {
                cmbSmallFont.Items.Add( f.Name );
                cmbNormalFont.Items.Add( f.Name );
                cmbLargeFont.Items.Add( f.Name );
            }
			// If a stored font name is not among the installed families, that combo is left with
			// nothing selected and BtnOkClick asks the user to choose one.
			setOptionDlg();
		}

        /// <summary>
        /// [OK]ボタンが押されたときの処理です。
        /// </summary>
        void BtnOkClick(object sender, EventArgs e)
		{
            // FONT情報が選択されていない場合はエラー
            if ( cmbSmallFont.SelectedIndex == -1 )
            {
                MessageDlgUtil.ShowErrorMessage(this, "小フォントを指定してください。" );
                // btnOk carries no DialogResult: the dialog closes as OK only once every entry
                // passes, and otherwise stays open for correction.
                this.DialogResult = DialogResult.None;
                return;
            }
            // The checks run in a fixed order and stop at the first failure, so only one error
            // message shows per click.
            if (cmbNormalFont.SelectedIndex == -1)
            {
                MessageDlgUtil.ShowErrorMessage(this, "普通フォントを指定してください。" );
                this.DialogResult = DialogResult.None;
                return;
			}
            if (cmbLargeFont.SelectedIndex == -1)
            {
                MessageDlgUtil.ShowErrorMessage(this, "巨大フォントを指定してください。" );
                this.DialogResult = DialogResult.None;
                return;
			}
            // 2chの場合は次スレ自動選択のチェックが必要
            if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum._2ch)
            {
                // Only 2ch sessions use this combo; for other media it is hidden and skipped here.
                if (cmbThreadAutoSelectMode.SelectedIndex == -1)
                {
                MessageDlgUtil.ShowErrorMessage(this, "次スレッドの自動指定モードを指定してください。" );
                this.DialogResult = DialogResult.None;
                return;
				}
            }
            // 日付指定の場合はチェック
            if ( chkEndDate.Checked )
            {
                // Date from the picker plus hour and minute from the spinners, seconds zero; see
                // getLiveEndDateTime.
                DateTime alive_end_dt = getLiveEndDateTime();
                DateTime current_dt = DateTime.Now;

                // 過去日のチェック
                if (alive_end_dt <= current_dt)
                {
                    // Applies even when the end time was stored earlier, so a saved end time that
                    // has already passed must be changed before OK is accepted.
                    MessageDlgUtil.ShowErrorMessage(this, "実況終了日時に現在もしくは過去を指定できません。" );
                    this.DialogResult = DialogResult.None;
                    return;
                }
                // 実況が1分以内に終了してしまう場合は、終了できないので、エラー
                // 過去の日程の再実況だった場合は、そのままでOK
                if (realiveHistory.realiveInfo.scheduleInfo.once.isEndDate &&
                    realiveHistory.realiveInfo.scheduleInfo.once.endDate == alive_end_dt)
                {
                    // 終了指定を更新せずにそのまま送出
                }
                else
                {
                    // Example: now 21:00:30 and end 21:01:00 gives 30 seconds and is rejected,
                    // unless that end time equals the one already stored with isEndDate set.
                    TimeSpan diff_time = alive_end_dt - current_dt;
                    if (diff_time.TotalSeconds < 60)
                    {
                        MessageDlgUtil.ShowErrorMessage(this, "実況終了日時は現在時刻と1分間は間をあけて指定してください。" );
                        this.DialogResult = DialogResult.None;
                        return;
                    }
                }
            }
            // 設定情報に画面内容を反映させる
            setOptionInfo();
            // Set only after setOptionInfo has written every value, so the caller sees OK only
            // with the shared objects updated.
            this.DialogResult = DialogResult.OK;
		}

        /// <summary>
        /// 画面にオプション情報を設定します。
        /// </summary>
        private void setOptionDlg()
		{
            // 表示設定
            cmbSmallFont.Text = optionInfo.smallFont;
            // These assignments go through NumericUpDown.Value, which rejects numbers outside the
            // control's Minimum and Maximum (8 to 50 for font sizes).
            upSmall.Value = optionInfo.smallSize;
            cmbNormalFont.Text = optionInfo.normalFont;
            upNormal.Value = optionInfo.normalSize;
            cmbLargeFont.Text = optionInfo.largeFont;
            upLarge.Value = optionInfo.largeSize;
            // A percentage, 100 being normal speed; the control allows 20 to 500.
            upCommentSpeed.Value = (decimal)optionInfo.commentSpeed;
            cmbColor.Text = optionInfo.commentColor;
            chkCommentShadow.Checked = optionInfo.commentShadow;
            // Display time in seconds of top and bottom comments, 1 to 10 with one decimal place.
            numUpDownTime.Value = (decimal)optionInfo.upDownViewTime;

            // 実況設定
            chkEndDate.Checked = realiveHistory.realiveInfo.scheduleInfo.once.isEndDate;
            // Kept in a local for the end-date fields below; setOptionInfo writes into the same
            // schedule object.
            RealiveScheduleInfo sch_info = realiveHistory.realiveInfo.scheduleInfo;
            // 実行モードによって入力可不可を変更
            switch ( realiveHistory.realiveInfo.realiveRunMode )
            {
                // The end-date check box can be changed only for a live run; for a past-log run it
                // stays as loaded and is disabled.
                case RealiveRunMode.realive: // 実況
                chkEndDate.Enabled = true;
                    break;
                case RealiveRunMode.history: // 過去ログ
                chkEndDate.Enabled = false;
                    break;
                default:
                    break;
            }
            // 実況終了年月日(起動時にDTPで表示しておく）
            if (sch_info.once.isEndDate)
            {
                // The picker gets the full stored end time, but getLiveEndDateTime later reads
                // only its date part, so the hour and minute must also be copied to the spinners.
                DtpEndDateTime.Value = sch_info.once.endDate;
                upEndHour.Value = sch_info.once.endDate.Hour;
                upEndMinute.Value = sch_info.once.endDate.Minute;
            }
            else
            {
                // With no stored end time, the suggestion is 30 minutes after the session start: a
                // start at 20:45 fills in 21:15, hour 21 and minute 15.
                DateTime end_date = realiveHistory.startDate.AddMinutes( 30.0d );
                DtpEndDateTime.Value = end_date;
                upEndHour.Value = end_date.Hour;
                upEndMinute.Value = end_date.Minute;
            }
            // Loaded whatever isEndDate is; setOptionInfo keeps it only while an end date is
            // specified.
            chkAutoEnd.Checked = sch_info.once.autoEndMode;

            // 掲示板毎の情報を表示
            Quarivex.lib.lib2ch.Board2chType board_type;
            // Only 2ch sessions have board-specific settings, looked up per board type through
            // optionInfo.option2ch.
            if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum._2ch)
            {
                // The stored intervals are in milliseconds and the spinners show seconds, so they
                // are divided by 1000: 2500 ms shows as 2.5.
                board_type = realiveHistory.realiveInfo.liveMedia.boardType;
                // タイムライン間隔(基本間隔）
                numInterval.Value = new decimal( optionInfo.option2ch( board_type ).TimeLineInterval / 1000.0f );
                // ふり幅（変動間隔）
                numRange.Value = new decimal( optionInfo.option2ch( board_type ).TimeLineRange / 1000.0f );
                // 次スレのリスト位置
                numNextPos.Value = optionInfo.option2ch(board_type).nextListViewPos;
                // 次スレの自動選択モード
                switch (optionInfo.option2ch(board_type).autoThreadSelectMode)
                {
                    case AutoThreadSelectMode.manual: // 手動
                    	// Each index matches the item order set in the designer and the reverse
                    	// switch in setOptionInfo. If the stored mode matches no case, the combo
                    	// keeps no selection and BtnOkClick blocks OK.
                    	cmbThreadAutoSelectMode.SelectedIndex = 0;
                        break;
                    case AutoThreadSelectMode.latest_alive: // 最新スレッド
                    	cmbThreadAutoSelectMode.SelectedIndex = 1;
                    	break;
                    case AutoThreadSelectMode.oldest_alive: // 最古のスレッド
                    	cmbThreadAutoSelectMode.SelectedIndex = 2;
                        break;
                    case AutoThreadSelectMode.top_response: // 最レス数が多いスレッド
                    	cmbThreadAutoSelectMode.SelectedIndex = 3;
                        break;
                    case AutoThreadSelectMode.min_response: // 最レス数が少ないスレッド
                    	cmbThreadAutoSelectMode.SelectedIndex = 4;
                        break;
                }
            }
            else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NICOLIVE)
            {
                // Niconico Live and Ustream have no polling or next-thread settings, so both
                // groups are hidden; setOptionInfo and BtnOkClick also skip them.
                groupRealive.Visible = false;
                groupNich.Visible = false;
            }
            else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.USTREAM)
            {
                groupRealive.Visible = false;
                groupNich.Visible = false;
            }
            // AA過処理設定
            chkExceptAACond.Checked = optionInfo.realive.NotVisibleAAFlag;
            // Minimum character count; the control rejects values under 10.
            txtAAChars.Text = optionInfo.realive.AAChars;
            numAACharCount.Value = optionInfo.realive.LeastAACharCount;
            // NG情報の設定
            lstNGList.Items.Clear();
            // The count of entries at open is recorded here and handed to NGBox, which takes it as
            // the boundary between entries the user saw and entries added while the dialog was
            // open.
            openNgCount = realiveHistory.ngList.Count;
            for (int i = 0; i < openNgCount; i++)
            {
                // Each row shows type, pattern and regex use (使用 or 未使用), the same layout the add
                // and edit handlers build.
                NGInfo nginfo = realiveHistory.ngList[i];
                ListViewItem item_type = null;
                switch (nginfo.ngType)
                {
                    case NGInfoType.id:
                        item_type = lstNGList.Items.Add("id");
                        break;
                    case NGInfoType.comment:
                        item_type = lstNGList.Items.Add("comment");
                        break;
                    default:
                        break;
                }
                item_type.SubItems.Add(nginfo.text);
                if (nginfo.isRegExp)
                {
                    item_type.SubItems.Add("使用");
                }
                else
                {
                    item_type.SubItems.Add("未使用");
                }
                // The NGInfo object itself rides in Tag, and setOptionInfo rebuilds
                // realiveHistory.ngList from these Tags, so the list view is the working copy.
                item_type.Tag = nginfo;
            }
            // Runs last because it needs the shared objects loaded and the share-level check
            // decides which graph controls stay enabled.
            setGraphOption();
        }

        /// <summary>
        /// グラフ関連の設定を確定します。
        /// </summary>
        private void setGraphOption()
        {
            // グラフ変更があったことにしておく
            realiveHistory.isGraphOption = true;

            // チェック関連
            this.cmbCommentGraphColor.Text = optionInfo.graphViewOption.commentGraphColor;
            // These controls are filled even when disabled, so the current values stay visible
            // while editing is blocked.
            this.chkTimeLineView.Checked = optionInfo.graphViewOption.isTimeLine;
            this.cmbTimeLineColor.Text = optionInfo.graphViewOption.timeLineColor;
            this.chkSumGraphView.Checked = optionInfo.graphViewOption.isSumGraph;
            this.cmbSumGraphColor.Text = optionInfo.graphViewOption.sumGraphColor;
            // 初期表示モード
            switch ( optionInfo.graphViewOption.chartViewMode )
            {
                // Index 0 and 1 follow the designer's item order; setOptionInfo maps them back the
                // same way.
                case LiveChartViewEnum.realtime: // リアルタイムモード
                    this.cmbGraphViewMode.SelectedIndex = 0;
                    break;
                case LiveChartViewEnum.all: // 履歴を含めて全体
                    this.cmbGraphViewMode.SelectedIndex = 1;
                    break;
                
            }
            // 実況表示時間
            numRealTimeInterval.Value = optionInfo.graphViewOption.liveGraphViewRange;
            // グラフ描画間隔
            numGraphViewInterval.Value = optionInfo.graphViewOption.graphViewInterval;

            // シェアウェアレベルによって使用可不可
            if ( ShareCodeUtils.isShareLevel3( optionInfo, orderStartDate ) )
            {
                // Enabled only at share level 3, and setOptionInfo saves the graph values under
                // that same check, so disabled controls are never written back.
                this.cmbCommentGraphColor.Enabled = true;
                this.chkTimeLineView.Enabled = true;
                this.cmbTimeLineColor.Enabled = true;
                this.chkSumGraphView.Enabled = true;
                this.cmbSumGraphColor.Enabled = true;
                this.cmbGraphViewMode.Enabled = true;
                this.numRealTimeInterval.Enabled = true;
                this.numGraphViewInterval.Enabled = true;
            }
            else
            {
                this.cmbCommentGraphColor.Enabled = false;
                this.chkTimeLineView.Enabled = false;
                this.cmbTimeLineColor.Enabled = false;
                this.chkSumGraphView.Enabled = false;
                this.cmbSumGraphColor.Enabled = false;
                this.cmbGraphViewMode.Enabled = false;
                this.numRealTimeInterval.Enabled = false;
                this.numGraphViewInterval.Enabled = false;
            }
        }

        /// <summary>
        /// 設定情報に画面入力値を設定します。
        /// </summary>
        private void setOptionInfo()
		{
            // Reached only from BtnOkClick after every check has passed.
            RealiveScheduleInfo sch_info = realiveHistory.realiveInfo.scheduleInfo;

            // 実行モード関連
            sch_info.once.isEndDate = chkEndDate.Checked;
            // The end time and auto-end flag are saved only together with an enabled end date.
            if ( sch_info.once.isEndDate )
            {
                sch_info.once.endDate = getLiveEndDateTime();
                sch_info.once.autoEndMode = chkAutoEnd.Checked;
            }
            else
            {
                // Clearing the end date also turns auto-end off, so auto-end is never left on
                // without an end time.
                sch_info.once.autoEndMode = false;
            }

            // 表示設定
            optionInfo.smallFont = cmbSmallFont.Text;
            // Font names are taken from Text, so they are stored exactly as listed by
            // InstalledFontCollection.
            optionInfo.smallSize = upSmall.Value;
            optionInfo.normalFont = cmbNormalFont.Text;
            optionInfo.normalSize = upNormal.Value;
            optionInfo.largeFont = cmbLargeFont.Text;
            optionInfo.largeSize = upLarge.Value;
            // Stored as double, converted back to decimal when setOptionDlg next loads it.
            optionInfo.commentSpeed = (double)upCommentSpeed.Value;
            optionInfo.commentColor = cmbColor.Text;
            optionInfo.commentShadow = chkCommentShadow.Checked;
            optionInfo.upDownViewTime = (double)numUpDownTime.Value;

            // 実況設定
            Quarivex.lib.lib2ch.Board2chType board_type;
            if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum._2ch)
            {
                // Only the settings of the board type in use are changed; other boards' options
                // stay as they were.
                board_type = realiveHistory.realiveInfo.liveMedia.boardType;
                // タイムラインの取得間隔は、指定された秒で設定するが、ミリ秒に変換する。
                optionInfo.option2ch(board_type).TimeLineInterval = decimal.ToInt32((numInterval.Value * 1000));
                // decimal.ToInt32 truncates toward zero; with one decimal place times 1000 the
                // result is exact: 2.5 seconds becomes 2500 ms, the range 0 to 5 becomes 0 to
                // 5000.
                optionInfo.option2ch(board_type).TimeLineRange = decimal.ToInt32((numRange.Value * 1000));
                optionInfo.option2ch( board_type ).nextListViewPos = decimal.ToInt32( numNextPos.Value );
                // Inverse of the mapping in setOptionDlg; BtnOkClick has already made sure an
                // index is selected for 2ch.
                switch (cmbThreadAutoSelectMode.SelectedIndex)
                {
                    case 0: // 手動
                        optionInfo.option2ch(board_type).autoThreadSelectMode = AutoThreadSelectMode.manual;
                        break;
                    case 1: // 最新スレッド
                        optionInfo.option2ch(board_type).autoThreadSelectMode = AutoThreadSelectMode.latest_alive;
                        break;
                    case 2: // 最古のスレッド
                        optionInfo.option2ch(board_type).autoThreadSelectMode = AutoThreadSelectMode.oldest_alive;
                        break;
                    case 3: // 最レス数が多いスレッド
                        optionInfo.option2ch(board_type).autoThreadSelectMode = AutoThreadSelectMode.top_response;
                        break;
                    case 4: // 最レス数が少ないスレッド
                        optionInfo.option2ch(board_type).autoThreadSelectMode = AutoThreadSelectMode.min_response;
                        break;
                }
            }
            else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NICOLIVE)
            {
            }
            else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.USTREAM)
            {
            }
            // AA過処理設定
            optionInfo.realive.NotVisibleAAFlag = chkExceptAACond.Checked;
            // The text is stored as typed, and an empty entry is kept.
            optionInfo.realive.AAChars = txtAAChars.Text;
            optionInfo.realive.LeastAACharCount = decimal.ToInt32( numAACharCount.Value );

            // NG情報設定
            List<NGInfo> update_ng_list = new List<NGInfo>();
            // The list as it was before saving, kept so the loop below can find entries missing
            // from the new list.
            List<NGInfo> before_ng_list = realiveHistory.ngList;
            // The new list follows the row order of the list view, so entries added during this
            // session come after the loaded ones.
            foreach (ListViewItem item_ng in lstNGList.Items )
            {
            	NGInfo ng_info = (NGInfo)item_ng.Tag;
            	update_ng_list.Add(ng_info);
            }
            // 以前からあり、現在NGリストにないのに、当初より、ペナルティアウトしているものは残す
            realiveHistory.ngList = update_ng_list;
            // Every entry flagged isPenultyOut is re-added when it is no longer in the list: those
            // loaded at open and removed by the user, and those appended to realiveHistory.ngList
            // while the dialog was open, which were never shown in the list view. Without this
            // loop, replacing the list with the list-view contents would drop them.
            for (int i = 0; i < before_ng_list.Count; i++)
            {
                NGInfo pena_out_ng = before_ng_list[i];
                if (pena_out_ng.isPenultyOut && !realiveHistory.ngList.Contains(pena_out_ng))
                {
                    realiveHistory.ngList.Add(pena_out_ng);
                }
            }
            // グラフ設定値の反映(シェアウェアレベル3は設定可能）
            if (ShareCodeUtils.isShareLevel3(optionInfo, orderStartDate))
            {
                // グラフ関連の情報をオーバーライドする
                realiveHistory.isGraphOption = true;

                // チェック系の情報
                optionInfo.graphViewOption.commentGraphColor = cmbCommentGraphColor.Text;
                // Graph settings are written only at share level 3; otherwise the stored graph
                // options stay unchanged.
                optionInfo.graphViewOption.isTimeLine = chkTimeLineView.Checked;
                optionInfo.graphViewOption.timeLineColor = cmbTimeLineColor.Text;
                optionInfo.graphViewOption.isSumGraph = chkSumGraphView.Checked;
                optionInfo.graphViewOption.sumGraphColor = cmbSumGraphColor.Text;
                // 初期表示モード
                switch (cmbGraphViewMode.SelectedIndex)
                {
                    case 0: // リアルタイム
                        optionInfo.graphViewOption.chartViewMode = LiveChartViewEnum.realtime;
                        break;
                    case 1: // 履歴を含めて全体
                        optionInfo.graphViewOption.chartViewMode = LiveChartViewEnum.all;
                        break;
                }
                // リアルタイムの表示時間
                optionInfo.graphViewOption.liveGraphViewRange = (int)numRealTimeInterval.Value;
                //  グラフ描画間隔
                optionInfo.graphViewOption.graphViewInterval = numGraphViewInterval.Value;
            }
        }

        /// <summary>
        /// 【実況別NG設定】追加ボタンです。
        /// </summary>
        void btnNGAdd_Click(object sender, EventArgs e)
        {
            // NGBox receives the session, the list view and the open-time count; what it does with
            // them lies inside NGBox.
            NGBox nGBox = new NGBox(realiveHistory, lstNGList, openNgCount);
            // A new row is added only when NGBox returns OK; the entry reaches
            // realiveHistory.ngList only when this dialog itself is accepted.
            if (nGBox.ShowDialog() == DialogResult.OK)
            {
                // ダイアログでNGの登録・編集があったことを覚えておく（ユーザリストへ登録するかの確認に使う）
                ListViewItem item_type = null;
                switch (nGBox.ngInfo.ngType)
                {
                    case NGInfoType.id:
                        item_type = lstNGList.Items.Add("id");
                        break;
                    case NGInfoType.comment:
                        item_type = lstNGList.Items.Add("comment");
                        break;
                    default:
                        break;
                }
                item_type.SubItems.Add(nGBox.ngInfo.text);
                if (nGBox.ngInfo.isRegExp)
                {
                    item_type.SubItems.Add("使用");
                }
                else
                {
                    item_type.SubItems.Add("未使用");
                }
                item_type.Tag = nGBox.ngInfo;
                // Public so the caller can learn after closing that the NG entries were touched.
                ngModifyFlg = true;
            }
            // A form shown with ShowDialog is hidden, not disposed, when it closes, so it is
            // disposed here explicitly.
            nGBox.Dispose();
        }

        /// <summary>
        /// 【実況別NG設定】編集ボタンです。
        /// </summary>
        void btnNGEdit_Click(object sender, EventArgs e)
        {
            // Editing needs exactly one selected row; zero or several get an error and nothing
            // opens.
            if (lstNGList.SelectedItems.Count == 0)
            {
                MessageDlgUtil.ShowErrorMessage(this, "編集するNG情報を設定してください。", this.Text );
                return;
            }
            if (lstNGList.SelectedItems.Count > 1)
            {
                MessageDlgUtil.ShowErrorMessage(this, "編集するNG情報を一つだけ選択してください。", this.Text );
                return;
            }
            // The selected row's Tag supplies the NGInfo handed to NGBox for editing.
            ListViewItem item_info = lstNGList.SelectedItems[0];
            NGInfo nginfo = (NGInfo)item_info.Tag;
            NGBox nGBox = new NGBox(realiveHistory, lstNGList, nginfo, openNgCount);
            if (nGBox.ShowDialog() == DialogResult.OK)
            {
                // ダイアログでNGの登録・編集があったことを覚えておく（ユーザリストへ登録するかの確認に使う）
                item_info.SubItems.Clear();
                // The same row is reused, so its position in the list and thus in the saved order
                // does not change.
                switch (nGBox.ngInfo.ngType)
                {
                    case NGInfoType.id:
                        item_info.Text = "id";
                        break;
                    case NGInfoType.comment:
                        item_info.Text = "comment";
                        break;
                    default:
                        break;
                }
                item_info.SubItems.Add(nGBox.ngInfo.text);
                if (nGBox.ngInfo.isRegExp)
                {
                    item_info.SubItems.Add("使用");
                }
                else
                {
                    item_info.SubItems.Add("未使用");
                }
                // The Tag is replaced with whatever NGInfo NGBox returns, and setOptionInfo saves
                // that object.
                item_info.Tag = nGBox.ngInfo;
                ngModifyFlg = true;
            }
            nGBox.Dispose();
        }

        /// <summary>
        /// 【実況別NG設定】削除ボタンです。
        /// </summary>
        void btnNGDelete_Click(object sender, EventArgs e)
        {
            if (lstNGList.SelectedItems.Count == 0)
            {
                MessageDlgUtil.ShowErrorMessage(this, "削除するNG情報を設定してください。", this.Text );
                return;
            }
            // The count is taken first because each removal shrinks SelectedItems; index 0 then
            // always gives the next remaining selected row.
            int sel_cnt = lstNGList.SelectedItems.Count;
            for (int i = 0; i < sel_cnt; i++)
            {
                ListViewItem item_info = lstNGList.SelectedItems[0];
                lstNGList.Items.Remove( item_info );
            }
            // Only the list view has changed; realiveHistory.ngList is rebuilt from it on OK and
            // stays unchanged on Cancel.
            MessageDlgUtil.ShowInfoMessage("選択したNG情報を削除しました。", this.Text );
            // Set even though Cancel may still discard the deletion.
            ngModifyFlg = true;
        }

        /// <summary>
        /// 「実況終了日時を指定」チェックボックスをクリックした場合の処理です。
        /// </summary>
        void chkEndDate_CheckedChanged(object sender, EventArgs e)
        {
            // Raised by user clicks and by any programmatic change of Checked that changes its
            // value, such as the load in setOptionDlg.
            setEndLiveDateEnabled();
        }

        /// <summary>
        /// 「実況終了日時を指定」の配下の入力可不可を制御します。
        /// </summary>
        private void setEndLiveDateEnabled()
        {
            // The date picker, the two spinners and the auto-end box follow the check box
            // together.
            DtpEndDateTime.Enabled = chkEndDate.Checked;
            upEndHour.Enabled = chkEndDate.Checked;
            upEndMinute.Enabled = chkEndDate.Checked;
            chkAutoEnd.Enabled = chkEndDate.Checked;
        }

        /// <summary>
        /// Builds the end time as text from the picker's date and the two spinners and parses it
        /// back, so the picker's own time of day is ignored.
        /// </summary>
        private DateTime getLiveEndDateTime()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(DtpEndDateTime.Value.ToString("yyyy/MM/dd")).Append(" ");
            // Pads the hour and minute to two digits: hour 9 and minute 5 give "09:05:00" after
            // the date.
            if (upEndHour.Value < 10)
            {
                sb.Append("0");
            }
            sb.Append(upEndHour.Value.ToString()).Append(":");
            if (upEndMinute.Value < 10)
            {
                sb.Append("0");
            }
            sb.Append(upEndMinute.Value.ToString()).Append(":00");
            // Parsed with DateTime.Parse under the current culture; the seconds are always zero.
            return DateTime.Parse(sb.ToString());
        }
    }
}
