// Stand-in for the Photon PUN 2 client and its server: only the members that LobbyName's plug-in
// reads. The host plays the server: it sets CurrentRoom and MasterClient to put the client in a
// room, and sets CurrentRoom to null to take it out.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public class Room
    {
        public Room(string name, Hashtable customProperties) { Name = name; CustomProperties = customProperties; }
        public string Name { get; }
        public Hashtable CustomProperties { get; }
    }

    public class Player
    {
        public Player(string nickName) { NickName = nickName; }
        public string NickName { get; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom => CurrentRoom != null;
        public static Room CurrentRoom { get; set; }
        public static Player MasterClient { get; set; }
    }
}
