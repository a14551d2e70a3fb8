using DevExpress.XtraEditors;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using DevExpress.Utils;

namespace HEALER
{
    public partial class FrmHoga : DevExpress.XtraEditors.XtraForm
    {
        // 가격대별 호가 표시 행
        private class HOGAUNITDISP
        {
            public long cntMdOrd { get; set; }      // 매도 잔량
            public long cntMdHogaJan { get; set; }  // 매도 예약수량
            public long HogaPrice { get; set; }     // 호가가격
            public double HogaRate { get; set; }    // 등락률
            /// <summary>
            /// A string rather than a number because, per the field's own note, it carries either
            /// change information or a profit-and-loss rate.
            /// </summary>
            public string inforPrice { get; set; }  // 등락정보 또는 손익률
            public long cntMsHogaJan { get; set; }  // 매수 예약수량
            public long cntMsOrd { get; set; }      // 매수 잔량
            public long cntMsNone { get; set; }     // 매수 놓친수량
            public long cntMsJumun { get; set; }    // 매수 주문수량
            public int indexOfGrid { get; set; }    // gvJumun index
        }
    }
}
