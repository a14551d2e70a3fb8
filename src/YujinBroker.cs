namespace HEALER
{
    /// <summary>유진투자증권 창구 — 신용증거금율을 종목별로 따로 조회(sweep)한다.</summary>
    public abstract class YujinBroker : Broker
    {
        /// <summary>장부 확보용 증거금율 sweep 이 진행 중인지.</summary>
        public bool MarginSweepActive { get; protected set; }

        /// <summary>진행 중인 sweep 에 아직 못 잰 종목을 덧붙인다.</summary>
        public abstract void EnqueueMarginCodes(string[] codes);

        /// <summary>sweep 이 없으면 이 종목들로 시작한다.</summary>
        public abstract void EnsureMarginSweep(string[] codes);
    }
}
