using Mirror;

namespace UOClone.Server
{
    /// <summary>Client to server: something the player said by typing it.</summary>
    public struct ChatSayMsg : NetworkMessage
    {
        public string text; // raw typed text; "[word..." start to a line makes it guild chat
    }

    /// <summary>Server to client: one line of speech, heard or relayed.</summary>
    public struct ChatLineMsg : NetworkMessage
    {
        public byte channel; // ChatChannel
        /// <summary>
        /// This is the display name; speakerNetId identifies the mobile.
        /// </summary>
        public string speaker;
        public string text;
        public uint speakerNetId; // 0 for server announcements
    }

    /// <summary>Server to client: a game message line for the journal.</summary>
    public struct GameMessageMsg : NetworkMessage
    {
        public string text;
        public byte channel; // ChatChannel
        public string speaker;
    }
}
