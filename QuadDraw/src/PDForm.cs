using System;
using System.Windows.Forms;

namespace QuadDraw
{
    /// <summary>
    /// A window that can hold QDView's focus; typeForm() names it ("TestForm", "DebugForm").
    /// </summary>
    public interface PDForm
    {
        string typeForm();
    }

    /// <summary>
    /// Marshal as DebugForm does it, for the other windows: the action goes to the window's
    /// AccessForm on the window's thread, and is dropped once the window is disposed.
    /// </summary>
    public static class FormMarshal
    {
        public static void Marshal(Form form, DebugForm.MarshalToForm accessForm, string action, string textToDisplay)
        {
            try
            {
                if (!form.IsDisposed && !form.Disposing)
                    form.BeginInvoke(accessForm, action, textToDisplay);
            }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                QDView.DisplayException(form.Name, e);
                throw;
            }
        }
    }
}
