/*
 * Six conversation groups numbered zero to five, Pinned being default.
 */
namespace Sic.Core.Sessions;

public enum ConversationGroup
{
    Pinned = 0,
    Today = 1,
    Yesterday = 2,
    Earlier = 3,
    Folder = 4,
    Agent = 5,
}
