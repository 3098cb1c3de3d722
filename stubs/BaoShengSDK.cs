// 替身：宝胜官网 SDK 的请求类型，只含本项目写入的字段。
namespace BaoShengSDK.Request
{
    public class RefundItem
    {
        public string erpCode { get; set; }
        public string exchangeCarrierCode { get; set; }
        public string exchangeCarrierName { get; set; }
        public string itemStatus { get; set; }
    }

    public class updateRefundStatusRequestBody
    {
        public decimal amounts { get; set; }
        public string refundStatus { get; set; }
        public string refundNo { get; set; }
        public RefundItem[] refundItems { get; set; }
        public string memo { get; set; }
    }
}
