/*
 * Lists message kinds, whose underlying values run in declaration order from zero for Login to
 * nine for OrderInfo.
 */
namespace DordaNia.Models
{
    public enum MsgEnum
    {
        Login, RecverServerMsg, StopRecverServerMsg, Cmd, LogOut, Function, Text, None, StockInfo, OrderInfo
    }
}
