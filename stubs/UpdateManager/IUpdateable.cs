// Stand-in for LiveSplit's UpdateManager (LiveSplit is the host and is not rebuilt here):
// the updater reads these members of a component's factory.
using System;

namespace UpdateManager
{
    public interface IUpdateable
    {
        string UpdateName { get; }
        string XMLURL { get; }
        string UpdateURL { get; }
        Version Version { get; }
    }
}
