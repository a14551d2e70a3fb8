/*
 * Drives the trading and alarm side panels, the index text, the token button strip and the
 * realtime candle loop. Each edit panel is created once and floats left of the chart area. Its
 * completion or delete callback refreshes a summary label, and that refresh also decides whether
 * the add button or the edit and delete buttons show. RealChartTimer_Tick polls curJm's price and
 * volume and calls ApplyRealtimeTick on change, which updates the Full* arrays in memory and sets
 * _realChartPending. The timer redraws only when the last candle differs from the _drawn*
 * snapshot. Index updates that arrive before the window handle exists are parked in _jisuPend
 * under a lock.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HEALER
{
    public partial class ucChartNew : DevExpress.XtraEditors.XtraUserControl
    {
        /// <summary>
        /// Volume of the last candle at the previous redraw, part of the snapshot that suppresses
        /// unchanged redraws.
        /// </summary>
        private double _drawnVol;

        // ----- 매매설정 버튼 / 편집 패널 (알람설정과 같은 방식) -----
        private void Setup매매설정버튼()
        {
            panel매매Header = new Panel { Dock = DockStyle.Top, Height = 26 };
            var lbl매매Title = new LabelControl { Text = "매매설정", Location = new Point(4, 6) };
            btn매매추가 = new SimpleButton { Text = "추가", Location = new Point(70, 2), Size = new Size(44, 22) };
            // The edit and add buttons share one location; Refresh매매설정정보 shows only one of them at
            // a time.
            btn매매수정 = new SimpleButton { Text = "수정", Location = new Point(70, 2), Size = new Size(44, 22) };
            btn매매삭제 = new SimpleButton { Text = "삭제", Location = new Point(118, 2), Size = new Size(44, 22) };
            panel매매Header.Controls.AddRange(new Control[] { lbl매매Title, btn매매추가, btn매매수정, btn매매삭제 });
            panel알람Section.Controls.Add(panel매매Header);
            panel매매Header.SendToBack();   // Dock Top 중 맨 위
            btn매매추가.Click += Btn매매추가_Click;
            btn매매삭제.Click += Btn매매삭제_Click;
            btn매매수정.Click += Btn매매수정_Click;
        }

        private void Setup매매EditPanel()
        {
            _tradingEdit = new ucTradingEdit();
            _tradingEdit.Visible = false;
            // Completion refreshes the summary only when a stock is selected.
            _tradingEdit.Completed += (s, e) =>
            {
                if (curJm != null)
                    Refresh매매설정정보(curJm.종목코드);
            };
            _tradingEdit.Cancelled += (s, e) =>
            {
                // 매매설정 변경 없음
            };
            // Deleting from inside the panel removes the setting, raises the deletion notice,
            // hides the panel and refreshes the label for the code the panel passed.
            _tradingEdit.삭제Clicked += (code) =>
            {
                // 매매설정제거 가 즉시 영속화한다
                TradingOperation.매매설정제거(code);
                TradingOperation.On매매설정삭제됨(code);
                _tradingEdit.Visible = false;
                Refresh매매설정정보(code);
            };
            Controls.Add(_tradingEdit);
            // Brought to the front so the floating panel overlays the other child controls.
            _tradingEdit.BringToFront();
        }

        private void PositionAndShow매매Edit()
        {
            // Not shown in index chart mode or without a stock; the info overlay and the alarm
            // editor are hidden so only one editor floats.
            if (curJm == null || _jisuChartMode) return;
            _infoOverlay?.Hide();
            _alarmEdit.Visible = false;
            // Both points are converted into this control's coordinates. The panel sits 3px left
            // of panelControl2, and its top is placed 22px above the panel height measured up from
            // the bottom of chkedBtnLeft. With that bottom at y=500 and a 300px panel, the top is
            // 178; negative values are clamped to 0.
            Point panelLoc = this.PointToClient(panelControl2.PointToScreen(Point.Empty));
            Point btnLoc = this.PointToClient(chkedBtnLeft.PointToScreen(new Point(0, chkedBtnLeft.Height)));
            int y = btnLoc.Y - _tradingEdit.Height - 22;
            if (y < 0) y = 0;
            Point loc = new Point(panelLoc.X - _tradingEdit.Width - 3, y);
            if (loc.X < 0) loc.X = 0;
            _tradingEdit.Location = loc;
            _tradingEdit.BringToFront();
            _tradingEdit.ShowFor(curJm.종목코드);
        }

        private void Btn매매추가_Click(object sender, EventArgs e) => PositionAndShow매매Edit();
        private void Btn매매수정_Click(object sender, EventArgs e) => PositionAndShow매매Edit();

        /// <summary>
        /// Same removal as the panel's delete path, but behind a confirmation dialog.
        /// </summary>
        private void Btn매매삭제_Click(object sender, EventArgs e)
        {
            if (curJm == null) return;
            if (XtraMessageBox.Show(curJm.종목코드 + " " + curJm.종목명 + "\n매매설정을 삭제하시겠습니까?",
                "매매설정 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            TradingOperation.매매설정제거(curJm.종목코드);
            TradingOperation.On매매설정삭제됨(curJm.종목코드);
            Refresh매매설정정보(curJm.종목코드);
        }

        /// <summary>
        /// Returns early while lblTrade is not built. Add shows only when no setting exists; edit
        /// and delete show only when one does.
        /// </summary>
        public void Refresh매매설정정보(string code)
        {
            if (lblTrade == null) return;
            매매설정 m = TradingOperation.매매설정찾기(code);
            lblTrade.Text = ucTradingEdit.요약(m);
            btn매매추가.Visible = m == null;
            btn매매삭제.Visible = m != null;
            btn매매수정.Visible = m != null;
        }

        // ----- 알람설정 버튼 / 편집 패널 -----
        private void Setup알람설정버튼()
        {
            // Only wires existing alarm buttons; their placement is set elsewhere.
            btn알람추가.Click += Btn알람추가_Click;
            btn알람삭제.Click += Btn알람삭제_Click;
            btn알람수정.Click += Btn알람수정_Click;
        }

        private void Setup알람EditPanel()
        {
            _alarmEdit = new ucAlarmEdit();
            _alarmEdit.Visible = false;
            _alarmEdit.Completed += (s, e) =>
            {
                if (curJm != null)
                    Refresh알람설정정보(curJm.종목코드);
            };
            _alarmEdit.Cancelled += (s, e) =>
            {
                // 알람 변경 없음
            };
            // Alarm deletion is written to disk right away through SaveAlarmSetting.
            _alarmEdit.삭제Clicked += (code) =>
            {
                AlarmOperation.알람제거(code);
                GlobalSetting.SaveAlarmSetting();   // 디스크 저장
                _alarmEdit.Visible = false;
                Refresh알람설정정보(code);
            };
            Controls.Add(_alarmEdit);
            _alarmEdit.BringToFront();
        }

        // 알람추가/수정 버튼 클릭 시 ucAlarmEdit을 차트 영역 왼쪽에 배치 후 표시
        private void PositionAndShow알람Edit()
        {
            // This check does not look at _jisuChartMode and does not hide _tradingEdit.
            if (curJm == null) return;
            _infoOverlay?.Hide();
            Point panelLoc = this.PointToClient(panelControl2.PointToScreen(Point.Empty));   // panelControl2(차트 영역) 원점
            Point btnLoc = this.PointToClient(chkedBtnLeft.PointToScreen(new Point(0, chkedBtnLeft.Height)));
            // Uses the same placement formula as the trading panel.
            int y = btnLoc.Y - _alarmEdit.Height - 22;
            if (y < 0) y = 0;
            Point loc = new Point(panelLoc.X - _alarmEdit.Width - 3, y);   // panelControl2 왼쪽에 붙여 배치
            if (loc.X < 0) loc.X = 0;
            _alarmEdit.Location = loc;
            _alarmEdit.BringToFront();
            _alarmEdit.ShowFor(curJm.종목코드);
        }

        private void Btn알람추가_Click(object sender, EventArgs e) => PositionAndShow알람Edit();
        private void Btn알람수정_Click(object sender, EventArgs e) => PositionAndShow알람Edit();

        private void Btn알람삭제_Click(object sender, EventArgs e)
        {
            if (curJm == null) return;
            if (XtraMessageBox.Show(curJm.종목코드 + " " + curJm.종목명 + "\n알람설정을 삭제하시겠습니까?",
                "알람설정 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletion is saved to disk immediately after the removal.
            AlarmOperation.알람제거(curJm.종목코드);
            GlobalSetting.SaveAlarmSetting();   // 디스크 저장
            Refresh알람설정정보(curJm.종목코드);
        }



        public void Refresh알람설정정보(string code)
        {
            if (lblAlarm == null) return;

            // Builds a header with the ON/OFF state, then one line per slot with a price above
            // zero. A price of 52000 with 이상 set gives "  52,000 ▲ 이상". A note is appended when
            // the global alarm switch is off.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            AlarmSetting setting = AlarmOperation.알람찾기(code);
            bool alarmSet = setting != null && setting.활성슬롯있음();  // 사용 여부와 무관하게 설정된 슬롯 존재 여부

            if (alarmSet)
            {
                sb.AppendLine("[알람] " + (setting.사용 ? "ON" : "OFF"));
                for (int i = 0; i < 4; i++)
                {
                    if (setting.가격[i] <= 0) continue;
                    string cond = setting.이상[i] ? "▲ 이상" : "▼ 이하";
                    sb.AppendLine(string.Format("  {0:N0} {1}", setting.가격[i], cond));
                }
                if (!GlobalSetting.AlarmEnabled)
                {
                    sb.AppendLine();
                    sb.AppendLine("  ※ 전역 알람 OFF");
                }
            }

            // With no slot set, the builder is still empty, so the placeholder text is shown.
            if (sb.Length == 0) sb.Append("설정된 알람 없음");
            lblAlarm.Text = sb.ToString();
            // The caret moves to the start and scrolls there, so the top of the new text is
            // visible.
            lblAlarm.SelectionStart = 0;
            lblAlarm.ScrollToCaret();

            btn알람추가.Visible = !alarmSet;
            btn알람삭제.Visible = alarmSet;
            btn알람수정.Visible = alarmSet;
        }

        // 다른 화면에서 알람이 변경되면 알람 라벨 갱신.
        private void On알람외부변경(string code)
        {
            // Ignored after disposal or before the handle exists. Calls from other threads re-post
            // themselves to the UI thread and swallow any failure. A null or empty code refreshes
            // the current stock whatever its code.
            if (IsDisposed || !IsHandleCreated || lblAlarm == null) return;   // dispose 후 이벤트 발화 방어
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => On알람외부변경(code))); } catch { }
                return;
            }
            if (curJm != null && (string.IsNullOrEmpty(code) || code == curJm.종목코드))
                Refresh알람설정정보(curJm.종목코드);
        }
        // 지수 갱신(코스피/코스닥) 표시. 색은 등락률 기준(>+0.5 빨강 / <-0.5 하늘 / 흰색).
        //   핸들 생성 전이면 값을 보관했다가 핸들 생성 시 적용.
        private void OnJisuUpdated(string kospiJisu, string kospiRate,
            string kosdaqJisu, string kosdaqRate)
        {
            if (IsDisposed) return;
            // Without a handle, the newest values overwrite any earlier pending set, and the
            // handler is subscribed once. The second handle check covers creation between the
            // first check and the subscription: the handler is removed and the update is posted
            // directly.
            if (!IsHandleCreated)
            {
                lock (_jisuPendLock)
                    _jisuPend = new[] { kospiJisu, kospiRate, kosdaqJisu, kosdaqRate };
                this.HandleCreated -= OnJisuHandleCreated;   // 이중구독 방지
                this.HandleCreated += OnJisuHandleCreated;
                if (!IsHandleCreated) return;
                this.HandleCreated -= OnJisuHandleCreated;
            }
            // Posts the update onto the UI thread; an InvalidOperationException from a handle that
            // is gone is ignored.
            try { BeginInvoke(new Action(() =>
                ApplyJisuText(kospiJisu, kospiRate, kosdaqJisu, kosdaqRate))); }
            catch (InvalidOperationException) { }
        }

        private void OnJisuHandleCreated(object s, EventArgs e)
        {
            // One-shot handler: the pending values are taken and cleared under the lock, so only
            // the latest set is applied, once.
            this.HandleCreated -= OnJisuHandleCreated;
            string[] v;
            lock (_jisuPendLock) { v = _jisuPend; _jisuPend = null; }
            if (v != null)
                ApplyJisuText(v[0], v[1], v[2], v[3]);
        }

        private void ApplyJisuText(string kospiJisu, string kospiRate,
            string kosdaqJisu, string kosdaqRate)
        {
            string GetColor(string rate)
            {
                // An unparseable rate leaves r at 0, which maps to white.
                double r; double.TryParse(rate, out r);
                return 등락색HEX(r);
            }
            if (IsDisposed) return;
            string kospiColor  = GetColor(kospiRate);
            string kosdaqColor = GetColor(kosdaqRate);
            // Each index's value and rate sit inside their own <color=...> tag.
            lblJisu.Text = "코스피 <color=" + kospiColor + ">" + kospiJisu + " " + kospiRate + "%</color>"
                         + "  코스닥 <color=" + kosdaqColor + ">" + kosdaqJisu + " " + kosdaqRate + "%</color>";
            // This flag is consumed by RealChartTimer_Tick.
            if (_jisuChartMode) _jisuChartPending = true;   // 지수차트 모드면 다음 타이머에서 다시 그림
        }

        /// <summary>등락률에 따른 색(HEX) — 빨강/하늘/흰색</summary>
        private static string 등락색HEX(double v)
        {
            // Thresholds are strict: exactly 0.5 stays white, 0.51 is red.
            if (v >  0.5) return "#FF4444"; // 붉은
            if (v < -0.5) return "#87CEFA"; // 물색
            return "#FFFFFF";               // 흰
        }

        // 토큰(세컨보드) 등락색 — (>0.5 빨강 / <-0.5 파랑 / 나머지 흰색). ForeColor 직접 지정.
        private static Color 토큰등락색(double v)
        {
            // Same thresholds as the index colours, with lighter shades for button text.
            if (v > 0.5) return Color.FromArgb(255, 200, 200);
            if (v < -0.5) return Color.FromArgb(200, 222, 255);
            return Color.White;
        }

        private void 토큰추가(string _shcode, string _jmName)
        {
            double 등락률 = GlobalValue.jmDic.TryGetValue(_shcode, out JM tokenJm) ? tokenJm.등락률 : 0;   // 미등록 코드는 0(흰색)
            Color 등락색 = 토큰등락색(등락률);
            // The rate is shown with one decimal, so a name with rate 3.456 reads "Name 3.5".
            string newText = string.Format("{0} {1:0.0}", _jmName, 등락률);

            // Buttons are looked up by Name, which is set to the stock code.
            Control[] ctrls = flowLayoutPanel1.Controls.Find(_shcode, true);
            if (ctrls == null || ctrls.Length == 0)
            {
                SimpleButton newBtn = new SimpleButton();
                newBtn.AutoSize = true;
                newBtn.Margin = new Padding(1);
                newBtn.Padding = new Padding(2, 0, 2, 0);
                newBtn.Text = newText;
                newBtn.Name = _shcode;
                newBtn.Tag = _shcode;
                newBtn.Appearance.ForeColor = 등락색;
                newBtn.Appearance.Options.UseForeColor = true;
                newBtn.MouseDown += Btn_MouseDown;
                newBtn.Parent = flowLayoutPanel1;
                // New buttons go to index 0, so the newest token is first.
                flowLayoutPanel1.Controls.SetChildIndex(newBtn, 0);

                // After inserting, the last button is checked; a Y above 15 means it wrapped to a
                // second row, so it is removed. Only one button is removed per addition.
                SimpleButton remove_btn = flowLayoutPanel1.Controls[flowLayoutPanel1.Controls.Count - 1] as SimpleButton;
                if (remove_btn != null && remove_btn.Location.Y > 15)
                    토큰제거(remove_btn);
            }
            else
            {
                // An existing token gets fresh text and colour and moves to the front.
                SimpleButton the_btn = ctrls[0] as SimpleButton;
                if (the_btn != null)
                {
                    the_btn.Text = newText;
                    the_btn.Appearance.ForeColor = 등락색;
                    the_btn.Appearance.Options.UseForeColor = true;
                    flowLayoutPanel1.Controls.SetChildIndex(the_btn, 0);
                }
            }
        }
        /// <summary>
        /// Only buttons whose code is in jmDic are touched, and text and colour are written only
        /// when the formatted text changes.
        /// </summary>
        private void TokenTimer_Tick(object sender, EventArgs e)   // 세컨보드 토큰 텍스트+색 갱신 (GlobalValue.jmDic 등락률)
        {
            foreach (Control c in flowLayoutPanel1.Controls)
            {
                if (c is SimpleButton btn && btn.Tag is string code && GlobalValue.jmDic.TryGetValue(code, out JM jm))
                {
                    double p = jm.등락률;
                    string nt = string.Format("{0} {1:0.0}", jm.종목명, p);
                    if (btn.Text != nt) { btn.Text = nt; btn.Appearance.ForeColor = 토큰등락색(p); }
                }
            }
        }
        private void Btn_MouseDown(object sender, MouseEventArgs e)
        {
            SimpleButton btn = sender as SimpleButton;
            if (btn != null)
            {
                if (e.Button == MouseButtons.Left)
                {
                    // A left click selects the stock globally only when its code is known; any
                    // other button removes the token.
                    string _shcode = btn.Tag.ToString();
                    JM _jm;
                    if (GlobalValue.jmDic.TryGetValue(_shcode, out _jm))
                        GlobalCurrent.종목선정(_shcode);
                }
                else
                    토큰제거(btn);
            }
        }

        private void 토큰제거(SimpleButton _btn)
        {
            // The handler is detached before the button is removed and disposed.
            _btn.MouseDown -= Btn_MouseDown;
            flowLayoutPanel1.Controls.Remove(_btn);
            _btn.Dispose();
        }

        // ── [실시간] ──────────────────────────────────────
        // 현재가 → 메모리 캔들 갱신(디스크 I/O 없음). 1분봉은 현재 시각이 마지막
        // 분봉 시각을 지나면 새 분봉을 만든다.



        private void ApplyRealtimeTick(double _price, double _high, double _low, double _volume)
        {
            // Ignored until candles are loaded or when the price is not positive.
            if (FullTime == null || totalCnt < 1)
                return;
            if (_price <= 0)
                return;

            int last = totalCnt - 1;
            if (last < 0 || last >= totalCnt)
                return;

            // A limit of 0 disables its check. A price outside the limits is only logged and is
            // still applied below.
            double upperLimit = curJm?.상한가 ?? 0;
            double lowerLimit = curJm?.하한가 ?? 0;
            if ((upperLimit > 0 && _price > upperLimit)
                || (lowerLimit > 0 && _price < lowerLimit))
            {
                MyLog.WriteNetLog(string.Format("[차트 이상 price] {0} price={1} high={2} low={3} 상한={4} 하한={5} joogiInt={6} last={7} FullTime[last]={8:HH:mm} FullHigh[last]={9} _realMinuteHigh={10}",
                    currentJmCode, _price, _high, _low, upperLimit, lowerLimit, joogiInt, last, FullTime[last], FullHigh[last], _realMinuteHigh));
            }

            switch (joogiInt)
            {
                case 1: // 분: 현재 시각이 마지막 분봉 시각을 넘으면 신규 분봉 생성.
                    // Minute candles update only when the last candle is from today; a joogiMin of
                    // 0 or less counts as 1.
                    if (FullTime[last].Date != DateTime.Today)
                        return;
                    int joogiMinValue = joogiMin > 0 ? joogiMin : 1;

                    // Candle times mark the interval end, so a tick at or before that time belongs
                    // to the last candle.
                    if (DateTime.Now <= FullTime[last])
                    {
                        // The running high and low are re-seeded from the arrays when the stock or
                        // the candle changes, so no extreme from an earlier candle is carried
                        // over.
                        if (_realMinuteCode != currentJmCode || _realMinuteCandleStart != FullTime[last])
                        {
                            _realMinuteCode = currentJmCode;
                            _realMinuteCandleStart = FullTime[last];
                            _realMinuteHigh = FullHigh[last];
                            _realMinuteLow = FullLow[last];
                        }

                        double _beforeHigh = _realMinuteHigh;
                        if (_price > _realMinuteHigh)
                            _realMinuteHigh = _price;
                        if (_price < _realMinuteLow)
                            _realMinuteLow = _price;

                        if (upperLimit > 0 && _realMinuteHigh > upperLimit)
                        {
                            MyLog.WriteNetLog(string.Format("[MinHigh 이상] {0} beforeHigh={1} afterHigh={2} _price={3} 상한={4} FullTime[last]={5:HH:mm}",
                                currentJmCode, _beforeHigh, _realMinuteHigh, _price, upperLimit, FullTime[last]));
                        }

                        // High and low only widen, and close is the latest price; minute volume is
                        // not updated here.
                        FullHigh[last] = _realMinuteHigh;
                        FullLow[last] = _realMinuteLow;
                        FullClose[last] = _price;
                    }
                    else
                    {
                        // When time passes the last candle, one new candle is added at the first
                        // interval end at or after now. For example, with a 3-minute interval and
                        // the last candle at 09:03, a tick at 09:05 gives 09:06 and a tick at 09:10
                        // gives 09:12. Skipped intervals are not back-filled.
                        DateTime nextMinute = FullTime[last].AddMinutes(joogiMinValue);
                        while (nextMinute < DateTime.Now)
                            nextMinute = nextMinute.AddMinutes(joogiMinValue);

                        // 신규 분봉 생성.
                        EnsureFullCapacity(totalCnt + 1);

                        // EnsureFullCapacity grows the arrays first. The new candle opens, highs,
                        // lows and closes at the tick price, with volume and value 0.
                        FullTime[totalCnt] = nextMinute;
                        FullOpen[totalCnt] = _price;
                        FullHigh[totalCnt] = _price;
                        FullLow[totalCnt] = _price;
                        FullClose[totalCnt] = _price;
                        FullVol[totalCnt] = 0;
                        FullValue[totalCnt] = 0;

                        totalCnt++;
                        _realMinuteCode = currentJmCode;
                        _realMinuteCandleStart = nextMinute;
                        _realMinuteHigh = _price;
                        _realMinuteLow = _price;

                        // The tail test runs before Maximum changes. With Maximum 199, LargeChange
                        // 60 and Value 140, the view counts as at the tail. After totalCnt reaches
                        // 201, Value becomes 141. ValueChanged is detached so these settings do
                        // not run its handler.
                        bool atTail = hScrollBar1.Value + hScrollBar1.LargeChange >= hScrollBar1.Maximum;
                        hScrollBar1.ValueChanged -= hScrollBar1_ValueChanged;
                        hScrollBar1.Maximum = totalCnt - 1;
                        if (atTail)
                        {
                            int tail = totalCnt - hScrollBar1.LargeChange;
                            if (tail < 0) tail = 0;
                            hScrollBar1.Value = tail;
                        }
                        hScrollBar1.ValueChanged += hScrollBar1_ValueChanged;
                    }
                    break;
                // Daily: positive high, low and volume from the quote replace the stored values
                // outright; close is always the price.
                case 2: // 일: 오늘 캔들만 갱신
                    if (FullTime[last].Date != DateTime.Today)
                        return;
                    if (_high > 0) FullHigh[last] = _high;
                    if (_low > 0) FullLow[last] = _low;
                    FullClose[last] = _price;
                    if (_volume > 0) FullVol[last] = _volume;
                    break;
                case 3: // 주
                    {
                        // Finds this week's Monday; Sunday (0) goes back 6 days and Wednesday (3)
                        // back 2. A last candle older than that is not updated.
                        DateTime weekMonday = DateTime.Today;
                        int dow = (int)weekMonday.DayOfWeek;
                        weekMonday = weekMonday.AddDays(dow == 0 ? -6 : -(dow - 1));
                        if (FullTime[last].Date < weekMonday)
                            return;
                        // Weekly and monthly candles only widen their high and low.
                        if (_high > 0 && _high > FullHigh[last]) FullHigh[last] = _high;
                        if (_low > 0 && _low < FullLow[last]) FullLow[last] = _low;
                        FullClose[last] = _price;
                        break;
                    }
                // Monthly: only a last candle in the current year and month is updated.
                case 4: // 월
                    if (FullTime[last].Year != DateTime.Today.Year || FullTime[last].Month != DateTime.Today.Month)
                        return;
                    if (_high > 0 && _high > FullHigh[last]) FullHigh[last] = _high;
                    if (_low > 0 && _low < FullLow[last]) FullLow[last] = _low;
                    FullClose[last] = _price;
                    break;
                default:
                    return;
            }

            // Only the four known periods reach this point; any other value returns without
            // flagging a redraw.
            _dataVersion++;
            _realChartPending = true;
        }
        private void SetJmNameLabel(JM jm)
        {
            if (jm == null)
                return;
            // Market cap is truncated to units of 100,000,000: 123,456,789,000 gives 1234, shown
            // as "1,234". "#,#" prints nothing for 0, hence the explicit "0".
            long marketCapEok = (long)(jm.시가총액 / 100000000.0);
            string labelText = jm.종목명 + "   시총 " + (marketCapEok > 0 ? marketCapEok.ToString("#,#") : "0");
            if (lblJmName.Text != labelText)
                lblJmName.Text = labelText;
        }
        private void RealChartTimer_Tick(object sender, EventArgs e)
        {
            if (_infoOverlay != null && _infoOverlay.Visible && !IsMouseOverAnyChart())
                _infoOverlay.Hide();   // 마우스가 차트 밖이면 정보 오버레이 숨김 — 워치독
            // 지수차트 모드: 새 지수값이 왔을 때만 다시 그림 (분봉 모드 제외)
            if (_jisuChartMode && _jisuChartPending)
            {
                _jisuChartPending = false;
                // In index minute mode the flag is consumed without a redraw. The early return
                // skips stock polling while in index mode.
                if (!_jisuMinuteMode)
                    DrawJisuFullChart();
                return;
            }
            if (!hasFinishedInitial)
                return;
            if (!_jisuChartMode)
            {
                JM polledJm = curJm;   // 폴링 대상 종목
                if (polledJm != null)
                {
                    // ApplyRealtimeTick runs only when price or volume differs from the last
                    // polled pair.
                    double pull현재가 = polledJm.현재가, pull거래량 = polledJm.거래량;
                    if (pull거래량 != _lastPullVol || pull현재가 != _lastPullPrice)   // 값이 바뀐 경우에만 반영
                    {
                        _lastPullVol = pull거래량; _lastPullPrice = pull현재가;
                        ApplyRealtimeTick(pull현재가, polledJm.고가, polledJm.저가, pull거래량);
                        SetJmNameLabel(polledJm);
                    }
                }
            }
            if (!_realChartPending)
                return;

            int drawLast = totalCnt - 1;
            // Skips the comparison when there are no candles or the arrays are not yet allocated.
            if (drawLast >= 0 && FullOpen != null && drawLast < totalCnt)   // 로드/교체 중 배열 불일치 무시(다음 틱 재판정)
            {
                double dO = FullOpen[drawLast];
                double dH = FullHigh[drawLast];
                double dL = FullLow[drawLast];
                double dC = FullClose[drawLast];
                double dV = FullVol[drawLast];
                // The last candle and its volume are compared with what was drawn last time, so an
                // unchanged chart is not redrawn even when a tick arrived.
                if (totalCnt == _drawnCount && dO == _drawnOpen && dH == _drawnHigh
                    && dL == _drawnLow && dC == _drawnClose && dV == _drawnVol)
                    return;   // 마지막 캔들 미변경 시 다시 그리기 건너뜀
                // When the snapshot matched, the method returned above with the pending flag still
                // set, so the comparison repeats next tick.
                _drawnCount = totalCnt;
                _drawnOpen = dO; _drawnHigh = dH; _drawnLow = dL; _drawnClose = dC; _drawnVol = dV;
            }
            _realChartPending = false;
            DrawChart();
        }



        private void _fmain_thisReady1(bool _isready)
        {
            // The ready flag is ignored; focus always goes to the code box.
            txtJmCode.Focus();
        }

        private void FormsPlotPrice_DoubleClick(object sender, EventArgs e)
        {
            if (_jisuChartMode)
            {   // 지수차트: 더블클릭 → 당일 분봉
                // In the index chart, double-click opens the intraday minute chart unless it is
                // already open or a diagonal is being drawn.
                if (!_jisuMinuteMode && !사선그리는중)
                    TryEnterJisuMinute(formsPlotPrice, e as MouseEventArgs);
                return;
            }
            if (joogiInt == 2 && !사선그리는중)
            {
                MouseEventArgs me = e as MouseEventArgs;
                if (me == null)   // cast 실패 방어
                    return;
                ScottPlot.Coordinates loc = formsPlotPrice.Plot.GetCoordinates(new ScottPlot.Pixel(me.X, me.Y));
                // Only on daily candles: the pixel X maps to a plot coordinate and is rounded to a
                // bar index, so 41.6 selects bar 42. Indexes outside viewTime are ignored.
                int idx = (int)Math.Round(loc.X);
                if (idx < 0 || idx >= viewTime.Length)
                    return;
                DateTime myTime = viewTime[idx];

                // 1년 이전 날짜는 무시
                DateTime dtFirstDay = DateTime.Today.AddYears(-1);
                if (myTime.Date <= dtFirstDay)
                    return;

                // Dates within the last year and inside dateEdit1's range set that date and check
                // btnMin.
                if (dateEdit1.Properties.MinValue <= myTime && myTime <= dateEdit1.Properties.MaxValue)
                {
                    dateEdit1.DateTime = myTime;
                    btnMin.Checked = true;
                }
            }
        }
    }



}
