// Stand-in for the maker's Solrovia.Messaging library: the node types of the message bus.
namespace Solrovia.Messaging
{
    public enum NodeType
    {
        Writer,
        Reader
    }
}
