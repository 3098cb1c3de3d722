/*
 * Contract for starting, running and stopping a data center; because Start takes DataCenterPara by
 * ref, an implementation may replace the caller's variable.
 */
using DordaNia.Models;
namespace DordaNia
{
    public interface IDataCenter
    {
        void Start(ref DataCenterPara IsRund);
        void Stop();
        void Rund();
    }
}
