/*
 * Shows live comments in one of two views, chosen by the medium: a ListView for YouTube, with the
 * newest row inserted at the top, and an embedded browser page for other media, which
 * RealiveComment.addCommentHtml writes into. Comments arrive through add, or through addStack
 * while the form is paused or hidden. btnPause_Click and CommentListBox_VisibleChanged later flush
 * that stack through add, using remove to keep the shown count within CommentListboxLimit. For
 * YouTube, the context menu turns a comment or its poster into an NG rule, which is stored in
 * RealiveHistory, applied to the list and passed on through onNGSet.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.IO;

using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

using mshtml;

using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay
{
    public class CommentListBox : Form
    {
        /// <summary>
        /// Called after the user confirms a new NG rule from the context menu, once the rule is
        /// stored and the list rescanned. It stays null until a caller assigns it, and a null value
        /// just skips the call.
        /// </summary>
        public delegate void NGSetDelegate(NGInfo ngInfo);
        public NGSetDelegate onNGSet;

        private const string alert_title = "DalvoDex Overlay";
                
        /// <summary>
        /// Number of comments shown in the active view. add raises it, remove lowers it and clear
        /// resets it; the limit checks and remove's bounds test read it through commentCount.
        /// </summary>
        private int count;

        OptionInfo optionInfo;
        RealiveInfo realiveInfo;
        RealiveHistory realiveHistory;
    
        /// <summary>
        /// btnPause_Click sets this on pause and clears it only after flushing commentStack into
        /// the view.
        /// </summary>
        public bool IsCommentPause { get; set; }
        
        /// <summary>
        /// Comments held back while paused or hidden, kept in arrival order. When the stack is
        /// flushed, entries with NGFlag set are dropped rather than shown.
        /// </summary>
        public List<RealiveComment> commentStack { get; private set; }
        
        #region dynamic
        private Panel panel1;
        private Panel panel2;
        private TabControl tabCommentControl;
        private TabPage tabComment;
        private WebBrowser stackBrowser;
        private Button btnPause;
        private Button btnTest;
        private ListView lstStackComment;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ContextMenuStrip contextMenuNGSet;
        private ToolStripMenuItem cmnuNGComment;
        private ToolStripMenuItem cmnuNGId;
        #endregion
    
        /// <summary>
        /// realiveInfo comes from realiveHistory, and its medium decides the view in init and the
        /// path taken by every method below.
        /// </summary>
        public CommentListBox(OptionInfo optionInfo, RealiveHistory realiveHistory)
        {
            InitializeComponent();

            this.count = 0;
     
            this.optionInfo = optionInfo;
            this.realiveHistory = realiveHistory;
            this.realiveInfo = realiveHistory.realiveInfo;

            this.commentStack = new List<RealiveComment>();
            this.onNGSet = null;
            init();

            // The page is looked for in the folder TenUtils.getHtmlPath returns. When it is
            // missing, an error dialog asks the user to reinstall and the browser is left without
            // a page.
            string htmlPath = TenUtils.getHtmlPath() + "dalvodex.html";
      
            if( File.Exists( htmlPath ) ) {
                stackBrowser.Url = new System.Uri( htmlPath );
                // Blocks the constructor until the page has loaded, pumping messages so the
                // browser can progress. add, remove and clear go through stackBrowser.Document and
                // the "dalvodex-contents" element, so they need the loaded page. If the page
                // never reaches Complete, this loop never ends.
                while( stackBrowser.ReadyState != WebBrowserReadyState.Complete ) {
                    Application.DoEvents();
                }
            } else {
                MessageDlgUtil.ShowErrorMessage( this,
                    "正常にインストールされていません。再度インストールし直してください。",
                    alert_title
                );
            }
        }

        public int commentCount
        {
            get {
                return count;
            }
        }

        /// <summary>
        /// Only one of the two views is made visible and docked to fill the tab. Every later method
        /// chooses its path by the same medium test, so the hidden view is never used.
        /// </summary>
        private void init()
        {
            if( realiveInfo.liveMedia.media == LiveMediaEnum.YOUTUBE ) {
                stackBrowser.Visible = false;
                lstStackComment.Visible = true;
		            lstStackComment.Dock = DockStyle.Fill;
            } else {
                lstStackComment.Visible = false;
                stackBrowser.Visible = true;
		            stackBrowser.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// For YouTube the item goes to index 0, so the newest comment is on top and index count-1
        /// holds the oldest. Its columns are time, text and number, and the tag keeps the
        /// RealiveComment for the NG handlers. For other media the comment writes itself into the
        /// page.
        /// </summary>
        public void add(RealiveComment realiveComment)
        {
            if( realiveInfo.liveMedia.media == LiveMediaEnum.YOUTUBE ) {
                
                ListViewItem item;
                
                if( lstStackComment.Items.Count == 0 ) {
                    item = lstStackComment.Items.Add( realiveComment.commentDateStr );
                } else {
                    item = lstStackComment.Items.Insert( 0, realiveComment.commentDateStr );
                }
                
                item.SubItems.Add( realiveComment.comment );
                item.SubItems.Add( realiveComment.commentNo.ToString() );
                item.Tag = realiveComment;
                
                this.count += 1;
                
            } else {
                
                HtmlDocument stackDoc = stackBrowser.Document;
                realiveComment.addCommentHtml( stackDoc );
                this.count += 1;
                
            }
            
        }
    
        /// <summary>
        /// Only queues the comment. Nothing is shown and count does not change until the stack is
        /// flushed.
        /// </summary>
        public void addStack( RealiveComment realiveComment )
        {
            commentStack.Add( realiveComment );

        }
    
        /// <summary>
        /// An index at or beyond the stack size is ignored without error.
        /// </summary>
        public void removeStack(int index)
        {
            if( index >= commentStack.Count ) {
                // 想定外の形
                return;
            }
            
            commentStack.RemoveAt(index);
        }
        
        /// <summary>
        /// The index is a position in the active view: a ListView row for YouTube, otherwise the
        /// index-th child of the page's dalvodex-contents element. An index at or past count
        /// returns without change, which keeps count and the view in step.
        /// </summary>
        public void remove(int index)
        {
            if( index >= count ) {
                // 想定外の形
                return;
            }
 
            if( realiveInfo.liveMedia.media == LiveMediaEnum.YOUTUBE ) {
                lstStackComment.Items.RemoveAt( index );
                this.count -= 1;
                
            } else {
                
                HtmlDocument stackDoc = stackBrowser.Document;
                HTMLDocument doc = (HTMLDocument)stackDoc.DomDocument;

                IHTMLDOMNode contents = ( doc.getElementById( "dalvodex-contents" ) as IHTMLDOMNode );
                IHTMLDOMChildrenCollection children = ( contents.childNodes as IHTMLDOMChildrenCollection );
                IHTMLDOMNode child = ( children.item( index ) as IHTMLDOMNode );

                contents.removeChild( child );

                this.count -= 1;
            }
        }

        /// <summary>
        /// Empties the HTML view and the YouTube ListView, and resets count to match.
        /// </summary>
        public void clear()
        {
            HtmlDocument stackDoc = stackBrowser.Document;
            HTMLDocument doc = (HTMLDocument)stackDoc.DomDocument;

            IHTMLDOMNode contents = ( doc.getElementById( "dalvodex-contents" ) as IHTMLDOMNode );
            IHTMLDOMChildrenCollection children = ( contents.childNodes as IHTMLDOMChildrenCollection );

            // The loop reads length again on each pass and always takes child 0, so it ends once
            // the removals have emptied the collection.
            while( children.length > 0 ) {
                IHTMLDOMNode child = ( children.item( 0 ) as IHTMLDOMNode );
                contents.removeChild( child );
            }
            lstStackComment.Items.Clear();
            this.count = 0;
        }

        public void setPauseButtonCaption( string stTitle )
        {
            btnPause.Text = stTitle;
        }

        /// <summary>
        /// Toggles pause. On resume, each stacked comment without NGFlag is added in stack order,
        /// and when count has reached the limit the entry at count-1 is removed first. Example:
        /// with limit 100 and count 100, remove(99) brings count to 99 and add brings it back to
        /// 100. The stack is then cleared and the caption set back to the pause text.
        /// </summary>
        private void btnPause_Click( object sender, System.EventArgs e )
        {
            if( IsCommentPause ) {
                
                for( int index = 0; index < commentStack.Count; index++ ) {
                    RealiveComment realiveComment = commentStack[index];
                    
                    if( !realiveComment.NGFlag ) { // NG対象でないのみ表示
                        if( commentCount >= optionInfo.realive.CommentListboxLimit ) {
                            if( realiveInfo.liveMedia.media == LiveMediaEnum.YOUTUBE ) {
                                remove( commentCount - 1 );
                            } else {
                                remove( commentCount - 1 );
                            }
                        }
                        
                        add( realiveComment );
                    }
                    
                    // Pumps window messages after each stacked comment, so the form keeps
                    // repainting during a long flush.
                    Application.DoEvents();

                }
                commentStack.Clear();
                
                IsCommentPause = false;
                setPauseButtonCaption( "一時停止" );
                
            } else {
                this.IsCommentPause = true;
                setPauseButtonCaption( "表示再開" );
            }
        }

        private void btnTest_Click( object sender, System.EventArgs e )
        {
            HtmlDocument stackDoc = stackBrowser.Document;
        }

        /// <summary>
        /// Flushes commentStack whenever the form becomes visible, with the same NG skip and limit
        /// trimming as resuming from pause. It does not look at IsCommentPause, and hiding the form
        /// does nothing here.
        /// </summary>
        private void CommentListBox_VisibleChanged( object sender, System.EventArgs e )
        {
            if( this.Visible ) {
                
                for( int index = 0; index < commentStack.Count; index++ ) {
                    RealiveComment realiveComment = commentStack[index];
                    
                    // As on the resume path, flagged comments are not shown.
                    if( realiveComment.NGFlag ) { // NG対象は表示しない
                        continue;
                    }
                    if( commentCount >= optionInfo.realive.CommentListboxLimit ) {
                        if( realiveInfo.liveMedia.media == LiveMediaEnum.YOUTUBE ) {
                            remove( commentCount - 1 );
                        } else {
                            remove( commentCount - 1 );
                        }
                    }
                    
                    add( realiveComment );
                }
                commentStack.Clear();    
            }
        }

        /// <summary>
        /// Only the YouTube case acts; other media return with nothing done. The selected row's
        /// stored comment seeds an NG rule of type CM with its Text, which NGBox shows for editing.
        /// On OK, the rule returned by the dialog is appended to realiveHistory.ngList, applied to
        /// the rows now shown, then reported through onNGSet.
        /// </summary>
        private void cmnuNGComment_Click( object sender, System.EventArgs e )
        {
            switch( realiveInfo.liveMedia.media ) {
                
                case LiveMediaEnum.HIBIKI :
                    break;
                    
                case LiveMediaEnum.YOUTUBE:
                    
                    // The menu can open over empty space with no row selected. MultiSelect is off,
                    // so the first selected item is the only one.
                    if( lstStackComment.SelectedItems.Count == 0 ) {
                        break;
                    }
                    ListViewItem item = lstStackComment.SelectedItems[0];
                    RealiveComment comment = ( RealiveComment )item.Tag;

                    NGInfo ngInfo = new NGInfo();
                    ngInfo.ngType = NGInfoType.CM;
                    ngInfo.text = comment.Text;
                    
                    NGBox ngBox = new NGBox( realiveHistory, ngInfo );

                    if( ngBox.ShowDialog() == DialogResult.OK ) {

                        realiveHistory.ngList.Add( ngBox.ngInfo );                           
                        showCommentListNGCheck( ngBox.ngInfo );

                        if( onNGSet != null ) {
                            onNGSet( ngBox.ngInfo );
                        }
                    }

                    break;
                    
                case LiveMediaEnum.TWITTER_STREAM :
                    break;                
            }
        }

        /// <summary>
        /// Rescans the YouTube rows against one rule. Rows already flagged, or newly matched by
        /// NGUtils.ngCheck on user id and text, are removed, and matched ones are flagged. After
        /// each removal cnt steps back so the row that slid into that slot is checked. Example:
        /// with rows A, B, C and B matching, B is removed at cnt 1, cnt drops to 0 then rises to 1,
        /// which is now C. Other media are left as they are.
        /// </summary>
        public void showCommentListNGCheck( NGInfo ngInfo )
        {
            switch( realiveInfo.liveMedia.media ) {
                
                case LiveMediaEnum.HIBIKI :
                    break;

                case LiveMediaEnum.TWITTER_STREAM :
                    break;
                    
                case LiveMediaEnum.YOUTUBE:
                    
                    for( int cnt = 0; cnt < lstStackComment.Items.Count; cnt++ ) {
                        
                        ListViewItem item = lstStackComment.Items[cnt];
                        
                        // add stores a RealiveComment in every tag, so the rule is checked against
                        // its poster and text.
                        RealiveComment realiveComment = ( RealiveComment )item.Tag;
                        if( realiveComment.NGFlag ) {
                            remove( cnt );
                            cnt --;
                            continue;
                        }
                        
                        if( NGUtils.ngCheck( ngInfo, realiveComment.userId, realiveComment.comment ) ) {
                            realiveComment.NGFlag = true;
                            remove( cnt );
                            cnt --;
                        }
                    }

                    break;
            }
        }
        
        /// <summary>
        /// Same flow as cmnuNGComment_Click, but the rule has type USER and is seeded with the
        /// poster's userId. The rescan then removes the shown rows that NGUtils.ngCheck matches
        /// against that id.
        /// </summary>
        private void cmnuNGId_Click( object sender, System.EventArgs e )
        {
            switch( realiveInfo.liveMedia.media ) {
                
                case LiveMediaEnum.HIBIKI :
                    break;
                    
                case LiveMediaEnum.YOUTUBE: 

                    if( lstStackComment.SelectedItems.Count == 0 ) {
                        break;
                    } 
                    ListViewItem item = lstStackComment.SelectedItems[0];
                    RealiveComment comment = ( RealiveComment )item.Tag;

                    NGInfo ngInfo = new NGInfo();
                    ngInfo.ngType = NGInfoType.USER;
                    ngInfo.text = comment.userId;
                    
                    NGBox ngBox = new NGBox( realiveHistory, ngInfo );

                    if( ngBox.ShowDialog() == DialogResult.OK ) {

                        realiveHistory.ngList.Add( ngBox.ngInfo );
                        showCommentListNGCheck( ngBox.ngInfo );

                        if( onNGSet != null ) {
                            onNGSet( ngBox.ngInfo );
                        }
                    }                 
                    break;
                    
                case LiveMediaEnum.TWITTER_STREAM :
                    break;
            }
        }

        #region windows form 
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Lays out a dark top bar with the pause button and a hidden test button, and one tab
        /// holding both the ListView and the browser, so init only has to switch visibility. The NG
        /// context menu is attached to the ListView alone.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( CommentListBox ) );
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnTest = new System.Windows.Forms.Button();
            this.btnPause = new System.Windows.Forms.Button();
            this.panel2 = new System.Windows.Forms.Panel();
            this.tabCommentControl = new System.Windows.Forms.TabControl();
            this.tabComment = new System.Windows.Forms.TabPage();
            this.lstStackComment = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.contextMenuNGSet = new System.Windows.Forms.ContextMenuStrip( this.components );
            this.cmnuNGComment = new System.Windows.Forms.ToolStripMenuItem();
            this.cmnuNGId = new System.Windows.Forms.ToolStripMenuItem();
            this.stackBrowser = new System.Windows.Forms.WebBrowser();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.tabCommentControl.SuspendLayout();
            this.tabComment.SuspendLayout();
            this.contextMenuNGSet.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb( ( ( int )( ( ( byte )( 13 ) ) ) ), ( ( int )( ( ( byte )( 13 ) ) ) ), ( ( int )( ( ( byte )( 13 ) ) ) ) );
            this.panel1.Controls.Add( this.btnTest );
            this.panel1.Controls.Add( this.btnPause );
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point( 0, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 299, 35 );
            this.panel1.TabIndex = 1;
            // 
            // btnTest
            // 
            this.btnTest.Location = new System.Drawing.Point( 142, 7 );
            this.btnTest.Name = "btnTest";
            this.btnTest.Size = new System.Drawing.Size( 75, 23 );
            this.btnTest.TabIndex = 1;
            this.btnTest.Text = "test用";
            this.btnTest.UseVisualStyleBackColor = true;
            this.btnTest.Visible = false;
            this.btnTest.Click += new System.EventHandler( this.btnTest_Click );
            // 
            // btnPause
            // 
            this.btnPause.ForeColor = System.Drawing.Color.White;
            this.btnPause.Image = ( ( System.Drawing.Image )( resources.GetObject( "btnPause.Image" ) ) );
            this.btnPause.Location = new System.Drawing.Point( 12, 4 );
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new System.Drawing.Size( 93, 29 );
            this.btnPause.TabIndex = 0;
            this.btnPause.Text = "一時停止";
            this.btnPause.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btnPause.UseVisualStyleBackColor = false;
            this.btnPause.Click += new System.EventHandler( this.btnPause_Click );
            // 
            // panel2
            // 
            this.panel2.Controls.Add( this.tabCommentControl );
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point( 0, 35 );
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size( 299, 502 );
            this.panel2.TabIndex = 2;
            // 
            // tabCommentControl
            // 
            this.tabCommentControl.Controls.Add( this.tabComment );
            this.tabCommentControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabCommentControl.Location = new System.Drawing.Point( 0, 0 );
            this.tabCommentControl.Name = "tabCommentControl";
            this.tabCommentControl.SelectedIndex = 0;
            this.tabCommentControl.Size = new System.Drawing.Size( 299, 502 );
            this.tabCommentControl.TabIndex = 1;
            // 
            // tabComment
            // 
            this.tabComment.Controls.Add( this.lstStackComment );
            this.tabComment.Controls.Add( this.stackBrowser );
            this.tabComment.Location = new System.Drawing.Point( 4, 22 );
            this.tabComment.Name = "tabComment";
            this.tabComment.Padding = new System.Windows.Forms.Padding( 3 );
            this.tabComment.Size = new System.Drawing.Size( 291, 476 );
            this.tabComment.TabIndex = 0;
            this.tabComment.Text = "コメント";
            this.tabComment.UseVisualStyleBackColor = true;
            // 
            // lstStackComment
            // 
            this.lstStackComment.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3} );
            this.lstStackComment.ContextMenuStrip = this.contextMenuNGSet;
            this.lstStackComment.FullRowSelect = true;
            this.lstStackComment.HideSelection = false;
            this.lstStackComment.Location = new System.Drawing.Point( 19, 77 );
            this.lstStackComment.MultiSelect = false;
            this.lstStackComment.Name = "lstStackComment";
            this.lstStackComment.Size = new System.Drawing.Size( 220, 221 );
            this.lstStackComment.TabIndex = 1;
            this.lstStackComment.UseCompatibleStateImageBehavior = false;
            this.lstStackComment.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "投稿時";
            this.columnHeader1.Width = 70;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "コメント";
            this.columnHeader2.Width = 200;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "No";
            this.columnHeader3.Width = 50;
            // 
            // contextMenuNGSet
            // 
            this.contextMenuNGSet.Items.AddRange( new System.Windows.Forms.ToolStripItem[] {
            this.cmnuNGComment,
            this.cmnuNGId} );
            this.contextMenuNGSet.Name = "cmnuNGId";
            this.contextMenuNGSet.Size = new System.Drawing.Size( 292, 70 );
            // 
            // cmnuNGComment
            // 
            this.cmnuNGComment.Name = "cmnuNGComment";
            this.cmnuNGComment.Size = new System.Drawing.Size( 291, 22 );
            this.cmnuNGComment.Text = "このコメントをNG設定(&C)";
            this.cmnuNGComment.Click += new System.EventHandler( this.cmnuNGComment_Click );
            // 
            // cmnuNGId
            // 
            this.cmnuNGId.Name = "cmnuNGId";
            this.cmnuNGId.Size = new System.Drawing.Size( 291, 22 );
            this.cmnuNGId.Text = "このコメントを投稿したIDをNG設定(&I)";
            this.cmnuNGId.Click += new System.EventHandler( this.cmnuNGId_Click );
            // 
            // stackBrowser
            // 
            this.stackBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.stackBrowser.IsWebBrowserContextMenuEnabled = false;
            this.stackBrowser.Location = new System.Drawing.Point( 3, 3 );
            this.stackBrowser.MinimumSize = new System.Drawing.Size( 20, 20 );
            this.stackBrowser.Name = "stackBrowser";
            this.stackBrowser.Size = new System.Drawing.Size( 285, 470 );
            this.stackBrowser.TabIndex = 0;
            this.stackBrowser.WebBrowserShortcutsEnabled = false;
            // 
            // CommentListBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 12F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size( 299, 537 );
            this.ControlBox = false;
            this.Controls.Add( this.panel2 );
            this.Controls.Add( this.panel1 );
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CommentListBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "コメントリスト";
            this.VisibleChanged += new System.EventHandler( this.CommentListBox_VisibleChanged );
            this.panel1.ResumeLayout( false );
            this.panel2.ResumeLayout( false );
            this.tabCommentControl.ResumeLayout( false );
            this.tabComment.ResumeLayout( false );
            this.contextMenuNGSet.ResumeLayout( false );
            this.ResumeLayout( false );

        }
        #endregion
        

    }
}
