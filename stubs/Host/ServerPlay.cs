// Stand-in for the server's part that the director's "junk" line works on: objects that bots built
// come with a ZDO id of a bot user (the bots' user id range).
using UnityEngine;

public partial class Server
{
    public const long BotUidBase = 7300000000000000L;
    uint m_nextBotObject = 1;

    /// <summary>An object built by a bot, sent to the client as a new ZDO with the bot as owner and creator.</summary>
    public void BotSpawn(string prefab, Vector3 pos)
    {
        long bot = BotUidBase + 1;
        var id = new ZDOID(bot, m_nextBotObject++);
        var pkg = new ZPackage(); pkg.Write(1);
        pkg.Write(id); pkg.Write(prefab.GetStableHashCode()); pkg.Write(bot); pkg.Write(pos); pkg.Write(Quaternion.identity); pkg.Write(false);
        pkg.Write(1); pkg.Write(ZDOVars.s_creator); pkg.Write((byte)2); pkg.Write(bot);
        m_rpc.Invoke("ZDOData", pkg);
    }
}
