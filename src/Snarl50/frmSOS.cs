/*
 * Appends text to a read-only output box and can be called from any thread.
 */
using Melon;
using System.Windows.Forms;

namespace Snarl50
{
  public partial class frmSOS : Form
  {
    public frmSOS()
    {
      InitializeComponent();
    }

    public void SOSPrint(string str)
    {
      if (tbOutput.InvokeRequired)
      {
        // BeginInvoke queues the append on the UI thread and does not wait for it.
        tbOutput.BeginInvoke(new MethodInvoker(() =>
        {
          tbOutput.AppendText(str);
          tbOutput.Invalidate();
        }));
      }
      else
      {
        tbOutput.AppendText(str);
        tbOutput.Invalidate();
      }
    }
  }
}
