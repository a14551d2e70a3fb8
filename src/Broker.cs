/*
 * Defines the broker-neutral entry point. Callers take Broker.Current and fire requests for
 * charts, cash, holdings, open orders, real-time ticks and orders. Requests return nothing: each
 * result arrives later through the matching event, which a concrete broker raises through the
 * protected Raise helpers.
 */
using System;

namespace HEALER
{
    /// <summary>
    /// 증권사 공통 창구 — 차트·잔고·주문·실시간을 증권사와 무관하게 부른다.
    /// 로그인한 증권사가 Current 이다(기본 LS).
    /// </summary>
    public abstract class Broker
    {
        private static Broker _current;
        /// <summary>
        /// Falls back to LsBroker.Instance whenever nothing is assigned, so assigning null restores
        /// that default instead of leaving Current empty.
        /// </summary>
        public static Broker Current { get { return _current ?? LsBroker.Instance; } set { _current = value; } }

        public abstract string BrokerName { get; }

        public event Action<ChartItems> DailyChartReceived;
        public event Action<ChartItems> MinuteChartReceived;
        public event Action<bool, string> CashReceived;
        public event Action<bool, string> HaveReceived;
        public event Action<bool, string> NoneReceived;
        public event Action<RealChegyul> ChegyulReceived;

        /// <summary>
        /// The null-conditional invoke means raising with no subscribers does nothing.
        /// </summary>
        protected void RaiseDailyChart(ChartItems ci) { DailyChartReceived?.Invoke(ci); }
        protected void RaiseMinuteChart(ChartItems ci) { MinuteChartReceived?.Invoke(ci); }
        protected void RaiseCash(bool ok, string msg) { CashReceived?.Invoke(ok, msg); }
        protected void RaiseHave(bool ok, string msg) { HaveReceived?.Invoke(ok, msg); }
        protected void RaiseNone(bool ok, string msg) { NoneReceived?.Invoke(ok, msg); }
        protected void RaiseChegyul(RealChegyul c) { ChegyulReceived?.Invoke(c); }

        public abstract void SubscribeReal(string shcode);
        public abstract void RequestDailyChart(string shcode, 차트주기 period, int cnt, bool isNext, ChartCursor cursor);
        public abstract void RequestMinuteChart(string shcode, int ncnt, bool isToday, DateTime date, int cnt, bool isNext, ChartCursor cursor);
        public abstract void RequestCash();
        public abstract void RequestHave();
        public abstract void RequestNone();
        public abstract void SendOrder(ORDER ord);
    }
}
