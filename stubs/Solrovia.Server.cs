// Stand-in for the maker's Solrovia.Server library: the failover status of a server.
namespace Solrovia.Server
{
    public enum FailoverServerStatus
    {
        Active,
        Unavailable
    }
}
