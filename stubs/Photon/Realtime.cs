// Stand-in for Photon Realtime and the ExitGames client types the plug-in uses.
namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;

        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        /// <summary>
        /// This gives only the #NN actor number, whereas Photon's Player.ToString also appends the
        /// quoted nickname.
        /// </summary>
        public override string ToString() => "#" + ActorNumber.ToString("00");
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(ExitGames.Client.Photon.EventData photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;

        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
