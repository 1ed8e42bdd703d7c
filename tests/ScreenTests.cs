/*
 * Checks that clearing every row from the realive option dialog's NG list and pressing OK still
 * keeps the history's one entry flagged as a penalty out, as the same object.
 */
using System;
using System.Windows.Forms;
using DalvoDex.overlay;
using DalvoDex.overlay.data;
using Xunit;

public class ScreenTests
{
    [Fact]
    public void SettingsKeepPenaltyOutEntryRemovedFromList()
    {
        var h = new RealiveHistory { realiveInfo = new RealiveInfo(), optionInfo = new OptionInfo(), startDate = DateTime.Now };
        var outInfo = new NGInfo { ngType = NGInfoType.ID, text = "out1", isPenultyOut = true };
        h.ngList.Add(outInfo);
        h.ngList.Add(new NGInfo { ngType = NGInfoType.COMMENT, text = "spam" });
        // Later control access and the Close in finally go through Invoke, so they run on the
        // thread that owns the dialog.
        var dlg = Ui.Run(() => new RealiveOptionDlg(h, h.optionInfo, DateTime.Now));
        try
        {
            // Both rows are removed from the NG list, then OK is pressed.
            dlg.Invoke((Action)(() =>
            {
                ((ListView)dlg.Controls.Find("lstNGList", true)[0]).Items.Clear();
                ((Button)dlg.Controls.Find("btnOk", true)[0]).PerformClick();
            }));
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            // Assert.Same needs the kept entry to be the original NGInfo, not an equal copy.
            Assert.Same(outInfo, Assert.Single(h.ngList));
        }
        finally { dlg.Invoke((Action)dlg.Close); }
    }
}
