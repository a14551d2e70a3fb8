/*
 * Shows a warning message box without blocking the caller. It posts the box to the first open
 * form's UI thread when that form has a live handle, otherwise it runs on a new STA thread;
 * display failures are logged, not thrown.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace HEALER
{
    /// <summary>호출자를 막지 않는 알림 팝업.</summary>
    public static class UiNotify
    {
        public static void ShowAsync(string message, string title)
        {
            void show()
            {
                try { MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                catch (Exception ex) { MyLog.AddLogMM("[알림] 팝업 실패: " + ex.Message); }
            }
            Form main = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (main != null && !main.IsDisposed && main.IsHandleCreated)
                main.BeginInvoke((Action)show);   // UI 스레드 메시지 큐에 올리고 바로 돌아온다
            else
            {
                // A background thread does not keep the process alive while the box is still open.
                var t = new Thread(show) { IsBackground = true };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            }
        }
    }
}
