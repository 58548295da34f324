/*
 * Stand-in for Photon (Photon.Pun, Photon.Realtime), the game's networking: a PhotonView component
 * with its id and owner, and the lookup of a live view by id. Nothing goes over a network.
 */
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string UserId = "";
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        internal static readonly List<PhotonView> Live = new();

        public int ViewID;
        public Player Owner = new();

        private void Awake() => Live.Add(this);
        private void OnDestroy() => Live.Remove(this);
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// The live view with that id, else null.
        /// </summary>
        public static PhotonView? GetPhotonView(int viewID) => PhotonView.Live.Find(v => v.ViewID == viewID);
    }
}
