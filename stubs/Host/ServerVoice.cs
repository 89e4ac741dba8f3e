// Stand-in for the server-side voice relay: each RustyVoice packet from the client goes out again as
// RustyVoiceIn with the sender's uid, name and position, back to the sender too (the only client
// here, so one client hears its own relay); an admin's broadcast flag is kept, so it goes to everyone.
public partial class Server
{
    public int VoiceRelayed;

    partial void RegisterVoice()
    {
        m_rpc.Register<ZPackage>("RustyVoice", (r, pkg) =>
        {
            byte flags = pkg.ReadByte();
            int seq = pkg.ReadInt();
            byte[] data = pkg.ReadByteArray();
            // only admins may talk to everyone; 4 = name present, 8 = end of a spurt
            byte outFlags = (byte)(((flags & 1) != 0 && IsAdmin ? 1 : 0) | 4 | (flags & 8));
            var o = new ZPackage();
            o.Write(m_clientUid); o.Write(outFlags); o.Write(seq); o.Write(ClientPos); o.Write(m_clientName); o.Write(data);
            m_rpc.Invoke("RustyVoiceIn", o);
            VoiceRelayed++;
        });
    }
}
