/*
 * Declares a byte-level broker call by method and path, and a store that gets, binds and accepts
 * report owners by id.
 */
namespace Flare.Credentials
{
    internal interface IBrokerNetwork
    {
        byte[] Call(string method, string path, byte[] body, int limit);
    }
    internal interface IReportOwners
    {
        ReportOwner Get(string id);
        void Bind(string id, ReportOwner owner);
        void Accept(string id, string sid, string evidenceHash);
    }
}
