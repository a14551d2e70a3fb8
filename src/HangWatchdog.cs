/*
 * A background thread posts a no-op to the form's message loop every two seconds and waits for it
 * to run. If five seconds pass with no answer, it logs a stall, then checks each second until the
 * post runs and logs how long the loop was stopped, timed from the post.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace HEALER
{
    /// <summary>메인 폼 메시지루프 멈춤(행) 감지 — 백그라운드 스레드가 주기적으로 핑을 올리고 응답이 늦으면 기록.</summary>
    public static class HangWatchdog
    {
        const int PingIntervalMs = 2000;
        const int StallMs = 5000;

        public static void Start(Form form)
        {
            new Thread(() => Watch(form)) { IsBackground = true, Name = "HangWatchdog" }.Start();
        }

        static void Watch(Form form)
        {
            while (!form.IsDisposed)
            {
                Thread.Sleep(PingIntervalMs);
                // Application.Run 전에는 핸들이 없다
                if (!form.IsHandleCreated) continue;
                var answered = new ManualResetEventSlim(false);
                var sw = Stopwatch.StartNew();
                // BeginInvoke only queues the Set call. If it throws, the form is gone and the
                // watch thread ends.
                try { form.BeginInvoke((Action)answered.Set); }
                catch { return; }   // 폼 종료
                if (answered.Wait(StallMs)) continue;

                MyLog.AddLogMM($"[행감지] UI 메시지루프 {StallMs / 1000}초 이상 무응답");
                while (!answered.Wait(1000))
                    if (form.IsDisposed) return;
                MyLog.AddLogMM($"[행감지] UI 메시지루프 복구 — {sw.ElapsedMilliseconds:#,0}ms 정지");
            }
        }
    }
}
