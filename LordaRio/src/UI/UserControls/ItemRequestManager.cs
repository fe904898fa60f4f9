using System.Collections.Generic;
using System.Linq;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Remembers which search tab asked for which found item, because the items arrive later on
    /// engine threads. Items are matched by Id, SubId and RootId.
    /// </summary>
    public class ItemRequestManager
    {
        private readonly UGController _controller;
        private readonly object _sync = new object();
        private readonly List<KeyValuePair<int, ObjId>> _requests = new List<KeyValuePair<int, ObjId>>();

        public ItemRequestManager(UGController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Records a request of the tab for the item.
        /// </summary>
        public void AddItemRequest(int workspaceId, ObjId item)
        {
            lock (_sync)
            {
                _requests.Add(new KeyValuePair<int, ObjId>(workspaceId, item));
            }
        }

        /// <summary>
        /// The tab that asked for the item, or -1; with remove the request is taken off the list.
        /// </summary>
        public int GetRequestWorkspace(ObjId objId, bool remove)
        {
            lock (_sync)
            {
                var index = _requests.FindIndex(r => SameItem(r.Value, objId));
                if (index < 0)
                {
                    return -1;
                }
                var workspaceId = _requests[index].Key;
                if (remove)
                {
                    _requests.RemoveAt(index);
                }
                return workspaceId;
            }
        }

        /// <summary>
        /// Forgets the requests of the tab.
        /// </summary>
        public void ClearItemRequests(int workspaceId)
        {
            lock (_sync)
            {
                _requests.RemoveAll(r => r.Key == workspaceId);
            }
        }

        /// <summary>
        /// Asks the engine again for the items the tab is still waiting for (after a search was
        /// stopped); the node id goes in the copy's Color, as for the first request.
        /// </summary>
        public void ProcessPendingRequests(int workspaceId, ulong nodeId)
        {
            List<ObjId> pending;
            lock (_sync)
            {
                pending = _requests.Where(r => r.Key == workspaceId).Select(r => r.Value).ToList();
            }
            foreach (var item in pending)
            {
                var copy = item.CreateCopy();
                copy.Color = nodeId;
                _controller.GetSearchItem(copy);
            }
        }

        private static bool SameItem(ObjId a, ObjId b)
        {
            return a.Id == b.Id && a.SubId == b.SubId && a.RootId == b.RootId;
        }
    }
}
