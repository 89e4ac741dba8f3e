// Stand-in for the server-side event part: hellos of the voice and event channels.
using System;

public partial class Server
{
    void RegisterEvents()
    {
        m_rpc.Register<int>("RustyVoiceHello", (r, v) => { });
        m_rpc.Register<int>("RustyEventHello", (r, v) => { });
    }
    void UpdateEvents() { }
}
