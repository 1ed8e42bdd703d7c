/*
 * Edits one NG rule (an ID or comment text, optionally a regular expression) in a dialog, either
 * creating a new rule or editing a copy of an existing one. Constructors that take an NGInfo clone
 * it into ngInfo, keep the original as targetNGInfo and fill the controls through init. On OK,
 * validate must pass before setBoxInfo writes the controls into ngInfo and the dialog closes with
 * OK, so callers read the result from ngInfo afterwards.
 */
using System;
using System.Windows.Forms;
using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay {
	public partial class NGBox :Form {
		/// <summary>
		/// The rule being edited, or null when creating; validate compares by reference to skip it,
		/// so a rule is never reported as a duplicate of itself.
		/// </summary>
		private NGInfo targetNGInfo;
		private ListView ngListView;
		
		public NGInfo ngInfo { get; set; }

		private RealiveHistory realiveHistory = null;
		/// <summary>
		/// Count of leading realiveHistory.ngList entries that validate skips when a list view is
		/// also given; stays 0 in constructors that do not set it.
		/// </summary>
		private int openNgCount;

		public NGBox(ListView ngListView) {
			this.InitializeComponent();

			this.ngInfo = null;
			this.targetNGInfo = null;
			this.ngListView = ngListView;

			this.realiveHistory = null;
		}
		
		public NGBox(RealiveHistory realiveHistory) {
			this.InitializeComponent();

			this.ngInfo = null;
			this.targetNGInfo = null;
			this.ngListView = null;

			this.realiveHistory = realiveHistory;
		}
		
		public NGBox(RealiveHistory realiveHistory, ListView ngListView, int openNgCount) {
			this.InitializeComponent();

			this.ngInfo = null;
			this.targetNGInfo = null;
			this.ngListView = ngListView;

			this.realiveHistory = realiveHistory;
			this.openNgCount = openNgCount;
		}
		
		public NGBox(ListView ngListView, NGInfo ngInfo) {
			this.InitializeComponent();

			this.targetNGInfo = ngInfo;
			// Edits go only to the clone, so this class never modifies the passed-in rule.
			this.ngInfo = ngInfo.clone();
			this.ngListView = ngListView;

			this.realiveHistory = null;

			this.init();
		}
		
		public NGBox(RealiveHistory realiveHistory, NGInfo ngInfo) {
			this.InitializeComponent();

			this.targetNGInfo = ngInfo;
			this.ngInfo = ngInfo.clone();

			this.realiveHistory = realiveHistory;
			this.ngListView = null;

			this.init();
		}
		
		public NGBox(RealiveHistory realiveHistory, ListView ngListView, NGInfo ngInfo, int openNgCount) {
			this.InitializeComponent();

			this.targetNGInfo = ngInfo;
			this.ngInfo = ngInfo.clone();

			this.realiveHistory = realiveHistory;
			this.ngListView = ngListView;
			this.openNgCount = openNgCount;
			
			this.init();
		}

		/// <summary>
		/// Requires a non-null ngInfo. Types other than ID and COMMENT leave the combo unselected,
		/// which validate then rejects.
		/// </summary>
		public void init() {
			switch (ngInfo.ngType) {
				case NGInfoType.ID:
					this.cmbNGType.SelectedIndex = 0;
					break;
				case NGInfoType.COMMENT:
					this.cmbNGType.SelectedIndex = 1;
					break;
			}
			this.txtNGText.Text = ngInfo.text;
			this.chkRegExp.Checked = ngInfo.isRegExp;
		}

		/// <summary>
		/// Creates the NGInfo when the dialog was opened without one; an unselected combo leaves
		/// ngType unchanged.
		/// </summary>
		public void setBoxInfo() {
			if (this.ngInfo == null) {
				this.ngInfo = new NGInfo();
			}
			switch (this.cmbNGType.SelectedIndex) {
				case 0:
					this.ngInfo.ngType = NGInfoType.ID;
					break;
				case 1:
					this.ngInfo.ngType = NGInfoType.COMMENT;
					break;
			}
			// validate compares the trimmed text, so the trimmed text is stored.
			this.ngInfo.text = this.txtNGText.Text.Trim();
			this.ngInfo.isRegExp = this.chkRegExp.Checked;
		}

		/// <summary>
		/// Returns an error message or null. A duplicate means the same type, the same trimmed text
		/// by case-sensitive Equals and the same regex flag; list items and history entries are
		/// checked alike.
		/// </summary>
		public string validate() {
			if (this.cmbNGType.SelectedIndex == -1){
				return "種別を指定してください。";
			}
			if (this.txtNGText.Text.Trim().Length == 0) {
				return "設定内容を指定してください。";
			}
			bool ngFound = false;
			if (this.ngListView != null) {
				foreach(ListViewItem item in this.ngListView.Items){
					NGInfo ngTmpInfo = (NGInfo)item.Tag;
					// Reference comparison, so another rule with equal contents is still counted.
					if (ngTmpInfo == targetNGInfo) continue;
					switch (this.cmbNGType.SelectedIndex) {
						case 0:
							if (ngTmpInfo.ngType == NGInfoType.ID && ngTmpInfo.text.Equals(this.txtNGText.Text.Trim()) && ngTmpInfo.isRegExp == this.chkRegExp.Checked){
								ngFound = true;
							}
							break;
						case 1:
							if (ngTmpInfo.ngType == NGInfoType.COMMENT && ngTmpInfo.text.Equals(this.txtNGText.Text.Trim()) && ngTmpInfo.isRegExp == this.chkRegExp.Checked){
								ngFound = true;
							}
							break;
					}
				}
			}
			if (this.realiveHistory != null && this.realiveHistory.ngList != null) {
				int loopPos = 0;
				if (this.ngListView != null) {
					loopPos = this.openNgCount;
				}
				// With a list view present and openNgCount 3 over five history entries, only
				// indexes 3 and 4 are checked.
				for (int i = loopPos; i < this.realiveHistory.ngList.Count; i++) {
					NGInfo ngTmpInfo = this.realiveHistory.ngList[i];
					if (ngTmpInfo == targetNGInfo) continue;
					switch (this.cmbNGType.SelectedIndex) {
						case 0:
							if (ngTmpInfo.ngType == NGInfoType.ID && ngTmpInfo.text.Equals(this.txtNGText.Text.Trim()) && ngTmpInfo.isRegExp == this.chkRegExp.Checked){
								ngFound = true;
							}
							break;
						case 1:
							if (ngTmpInfo.ngType == NGInfoType.COMMENT && ngTmpInfo.text.Equals(this.txtNGText.Text.Trim()) && ngTmpInfo.isRegExp == this.chkRegExp.Checked){
								ngFound = true;
							}
							break;
					}
				}
			}
			if (ngFound) {
				return "このNG設定は既に登録されています。";
			}
			return null;
		}

		private void btnOk_Click(object sender, EventArgs e) {
			string errorMessage = this.validate();
			if (errorMessage != null) {
				MessageDlgUtil.ShowErrorMessage(this, errorMessage, this.Text);
				// The OK button carries no DialogResult, so the dialog stays open when validation
				// fails.
				this.DialogResult = DialogResult.None;
				return;
			}
			setBoxInfo();
			this.DialogResult = DialogResult.OK;
		}
	}
}
