using System.Windows.Forms;

namespace MermaidAM
{
    /// <summary>
    /// The banner in the top panel of the meeting window.
    /// </summary>
    public class MermaidAMCtrl : UserControl
    {
    }
}
