// Stand-in for the server's part that the director's "junk" line works on: objects that bots built
// come with a ZDO id of a bot user (the bots' user id range).
using UnityEngine;

public partial class Server
{
    public const long BotUidBase = 7300000000000000L;
    uint m_nextBotObject = 1;

    /// <summary>An object built by a bot, sent to the client as a new ZDO with the bot as owner and creator.</summary>
    public void BotSpawn(string prefab, Vector3 pos) => SpawnAs(prefab, pos, new ZDOID(BotUidBase + 1, m_nextBotObject++));
}
