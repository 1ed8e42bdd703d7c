/*
 * Lets the user pick a board thread, either as the current or first thread or as the next one. The
 * constructor loads the saved keyword and regex flag from realiveInfo.liveMedia, and init fills
 * the list through setThreadList, which fetches matching threads from the board and filters them.
 * Selecting hands the thread to nichViewWorker according to the mode, saves a non-blank keyword
 * and closes the dialog, after which the worker leaves selection mode. The dialog is positioned
 * when shown, relative to controlBox or to the worker's transForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using DalvoDex.overlay.data;
using DalvoDex.overlay.core;
using Quarivex.lib.lib2ch;

namespace DalvoDex.overlay
{
    public class NextThreadDlg : Form
    {
        public delegate void ThreadListDelegate();
        
        private const string title_current = "スレッド選択";
        private const string title_next = "次スレ選択";
        
        private RealiveInfo realiveInfo;
        private NichViewWorker nichViewWorker;
        private ThreadSelectMode threadSelectMode;

        public string keyword { get; set; }
        public bool useRegExp { get; set; }

        /// <summary>
        /// Threads from the last fetch, before filtering, so threadCount can exceed the rows shown.
        /// It is null before the first fetch returns or when getThreadList throws, and threadCount
        /// then reports -1.
        /// </summary>
        private List<ThreadListInfo> threadInfoList; 
        public int threadCount
        {
            get {
                if( threadInfoList != null ) {
                    return threadInfoList.Count;
                } else {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Form to center over in setPosition. When null, the dialog is placed next to
        /// nichViewWorker.transForm instead.
        /// </summary>
        public Form controlBox { get; set; }

        private Panel panel1;
        private Button btnUpdate;
        private Label label1;
        private TextBox txtSearch;
        private Button btnSelect;
        private Panel panel2;
        private ListBox lstThreadList;
        private Label lblError;
        private Button btnCancel;
        private CheckBox chkRegExp;

        public NextThreadDlg( Form controlBox, RealiveInfo realiveInfo, NichViewWorker nichViewWorker, ThreadSelectMode selectMode )
        {
            InitializeComponent();
            
            this.realiveInfo = realiveInfo;
            this.nichViewWorker = nichViewWorker;

            this.threadSelectMode = selectMode;
            this.controlBox = controlBox;

            lblError.Text = "";
            keyword = realiveInfo.liveMedia.thread;
            useRegExp = realiveInfo.liveMedia.useRegExp;
            init();
        }

        /// <summary>
        /// The title defaults to the next-thread text set by the designer; current and first modes
        /// switch it to the selection title. In first mode Cancel is hidden, leaving Select as the
        /// only button that closes the dialog.
        /// </summary>
        private void init()
        {
            if( threadSelectMode == ThreadSelectMode.current || threadSelectMode == ThreadSelectMode.first ) {
                this.Text = title_current;
            } else if( threadSelectMode == ThreadSelectMode.next ) {
                this.Text = title_next;
            }
            
            if( threadSelectMode == ThreadSelectMode.first ) {
                btnCancel.Visible = false;
            }

            txtSearch.Text = keyword;
            chkRegExp.Checked = useRegExp;
            
            setThreadList( realiveInfo.liveMedia.thread, realiveInfo.liveMedia.useRegExp );
        }

        /// <summary>
        /// The list and threadInfoList are cleared before the fetch, so a failed fetch leaves the
        /// list empty. On a ptuna board every returned thread is shown; on other boards only
        /// threads whose count is below ThreadInfo.maxArticle are shown. In next mode the thread
        /// whose datFile equals the worker's current thread is also left out. Example: if
        /// maxArticle were 1000, threads with counts 500 and 1000 would show only the first.
        /// </summary>
        private void setThreadList( string stSearch, bool regEx )
        {
            threadInfoList = null;
            lstThreadList.Items.Clear();
            
            try {

                threadInfoList = realiveInfo.liveMedia.boardInfo.getThreadList( stSearch, regEx );

                if( threadInfoList.Count == 0 ) {
                    lblError.Text = "スレッドが一つも取得できませんでした。";
                    return;
                }               
                
                foreach( ThreadListInfo info in threadInfoList ) {
                    
                    if( realiveInfo.liveMedia.boardType == Board2chType.ptuna || info.count < ThreadInfo.maxArticle ) {
                        if( threadSelectMode == ThreadSelectMode.next ) {
                            if( nichViewWorker.currentThreadInfo != null && info.datFile.Equals( nichViewWorker.currentThreadInfo.datFile ) ) {
                                // スルーする
                            } else {
                                lstThreadList.Items.Add( info );
                            }
                        } else  {
                            lstThreadList.Items.Add( info );
                        }                        
                    }
                }
               
            } catch ( Exception ) {
                lblError.Text = "スレッド取得中にエラーが発生しました。";
            }
        }

        /// <summary>
        /// Reads the search box and regex box into the properties, then refetches. lblError is
        /// cleared first because setThreadList only ever sets it.
        /// </summary>
        private void btnUpdate_Click( object sender, EventArgs e )
        {
            lblError.Text = "";
            
            keyword = txtSearch.Text;
            useRegExp = chkRegExp.Checked;
          
            setThreadList( keyword, useRegExp );
        }

        /// <summary>
        /// The selected row's ThreadListInfo goes to selectThreadInfo in current or first mode, and
        /// to selectNextThreadInfo in next mode.
        /// </summary>
        private void btnSelect_Click( object sender, EventArgs e )
        {
            lblError.Text = "";
            
            if( lstThreadList.SelectedIndex == -1 ) {
                lblError.Text = "スレッドを選択してください。";
                return;
            }
            
            ThreadListInfo threadInfo = ( ThreadListInfo )lstThreadList.Items[lstThreadList.SelectedIndex];
            
            if( threadSelectMode == ThreadSelectMode.current || threadSelectMode == ThreadSelectMode.first ) {
                nichViewWorker.selectThreadInfo( threadInfo );
            } else if( threadSelectMode == ThreadSelectMode.next ) {
                nichViewWorker.selectNextThreadInfo( threadInfo );
            }
            
            // The keyword is taken from the search box as it is now, not from the last refresh,
            // and is saved only when it is non-blank after trimming. The regex flag is saved along
            // with it.
            if( txtSearch.Text.Trim().Length > 0 ) {
                realiveInfo.liveMedia.thread = txtSearch.Text.Trim();
                realiveInfo.liveMedia.useRegExp = chkRegExp.Checked;
            }
            
            // A modal dialog closes by setting DialogResult, which also returns OK to the caller.
            // A modeless dialog closes itself.
            if( Modal ) {
                DialogResult = DialogResult.OK;
            } else {
                Close();
            }

        }
        
        /// <summary>
        /// With controlBox, centers the dialog over it: Left 500, width 200 and dialog width 536
        /// give X = 500 - (536 - 200) / 2 = 332. Without it, the dialog goes 10 pixels below
        /// transForm when transForm's top is less than the dialog's height, and otherwise directly
        /// above it.
        /// </summary>
        public void setPosition()
        {
                
            if( controlBox != null ) {
                Point location = new Point();

                location.X = controlBox.Left - ( this.Width - controlBox.Width ) / 2;
                location.Y = controlBox.Top - ( this.Height - controlBox.Height )/ 2;
                this.DesktopLocation = location;
                
            } else {
                Point location = new Point();
                
                if( nichViewWorker.transForm.Top < this.Height ) {
                    location.X = nichViewWorker.transForm.Left;
                    location.Y = nichViewWorker.transForm.Bottom + 10;             
                } else {
                    location.X = nichViewWorker.transForm.Left;
                    location.Y = nichViewWorker.transForm.Top - this.Height;
                }
                this.DesktopLocation = location;
            }            
        }

        private void btnCancel_Click( object sender, System.EventArgs e )
        {
            if( Modal ) {
                DialogResult = DialogResult.Cancel;
            } else {
                Close();
            }

        }

        /// <summary>
        /// However the dialog closes, the worker leaves selection mode, so it can offer a thread
        /// again.
        /// </summary>
        protected override void OnFormClosed( FormClosedEventArgs e )
        {
            nichViewWorker.selectMode = false;
            base.OnFormClosed( e );
        }

        /// <summary>
        /// Runs once the dialog is shown, so setPosition works from its real Width and Height. The
        /// location set here replaces the designer's CenterParent start position.
        /// </summary>
        private void NextThreadDlg_Shown( object sender, System.EventArgs e )
        {
            setPosition(); 
        }

        #region windows form
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Places a fixed top bar holding the buttons, search box, regex box and a bold red error
        /// label, with the thread list filling the rest. btnCancel also carries
        /// DialogResult.Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.chkRegExp = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblError = new System.Windows.Forms.Label();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.txtSearch = new System.Windows.Forms.TextBox();
            this.btnSelect = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.lstThreadList = new System.Windows.Forms.ListBox();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add( this.chkRegExp );
            this.panel1.Controls.Add( this.btnCancel );
            this.panel1.Controls.Add( this.lblError );
            this.panel1.Controls.Add( this.btnUpdate );
            this.panel1.Controls.Add( this.label1 );
            this.panel1.Controls.Add( this.txtSearch );
            this.panel1.Controls.Add( this.btnSelect );
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point( 0, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 536, 52 );
            this.panel1.TabIndex = 0;
            // 
            // chkRegExp
            // 
            this.chkRegExp.AutoSize = true;
            this.chkRegExp.Location = new System.Drawing.Point( 325, 30 );
            this.chkRegExp.Name = "chkRegExp";
            this.chkRegExp.Size = new System.Drawing.Size( 124, 16 );
            this.chkRegExp.TabIndex = 6;
            this.chkRegExp.Text = "正規表現を使用する";
            this.chkRegExp.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point( 101, 4 );
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size( 75, 23 );
            this.btnCancel.TabIndex = 5;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler( this.btnCancel_Click );
            // 
            // lblError
            // 
            this.lblError.AutoSize = true;
            this.lblError.Font = new System.Drawing.Font( "MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte )( 128 ) ) );
            this.lblError.ForeColor = System.Drawing.Color.Red;
            this.lblError.Location = new System.Drawing.Point( 14, 33 );
            this.lblError.Name = "lblError";
            this.lblError.Size = new System.Drawing.Size( 41, 12 );
            this.lblError.TabIndex = 4;
            this.lblError.Text = "label2";
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point( 463, 4 );
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size( 65, 23 );
            this.btnUpdate.TabIndex = 3;
            this.btnUpdate.Text = "更新";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler( this.btnUpdate_Click );
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 233, 9 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 86, 12 );
            this.label1.TabIndex = 2;
            this.label1.Text = "キーワードを変更";
            // 
            // txtSearch
            // 
            this.txtSearch.Location = new System.Drawing.Point( 325, 6 );
            this.txtSearch.Name = "txtSearch";
            this.txtSearch.Size = new System.Drawing.Size( 132, 19 );
            this.txtSearch.TabIndex = 1;
            // 
            // btnSelect
            // 
            this.btnSelect.BackColor = System.Drawing.Color.Coral;
            this.btnSelect.Location = new System.Drawing.Point( 10, 4 );
            this.btnSelect.Name = "btnSelect";
            this.btnSelect.Size = new System.Drawing.Size( 68, 23 );
            this.btnSelect.TabIndex = 0;
            this.btnSelect.Text = "選択";
            this.btnSelect.UseVisualStyleBackColor = false;
            this.btnSelect.Click += new System.EventHandler( this.btnSelect_Click );
            // 
            // panel2
            // 
            this.panel2.Controls.Add( this.lstThreadList );
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point( 0, 52 );
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size( 536, 58 );
            this.panel2.TabIndex = 1;
            // 
            // lstThreadList
            // 
            this.lstThreadList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstThreadList.FormattingEnabled = true;
            this.lstThreadList.ItemHeight = 12;
            this.lstThreadList.Location = new System.Drawing.Point( 0, 0 );
            this.lstThreadList.Name = "lstThreadList";
            this.lstThreadList.Size = new System.Drawing.Size( 536, 58 );
            this.lstThreadList.TabIndex = 0;
            // 
            // NextThreadDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 12F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 536, 110 );
            this.ControlBox = false;
            this.Controls.Add( this.panel2 );
            this.Controls.Add( this.panel1 );
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "NextThreadDlg";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = title_next;
            this.Shown += new System.EventHandler( this.NextThreadDlg_Shown );
            this.panel1.ResumeLayout( false );
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout( false );
            this.ResumeLayout( false );

        }
        #endregion
              
    }
}
