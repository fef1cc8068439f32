/*
 * Exposes an element's visual descendants to UI Automation as one flattened list of peers. The
 * walk stops at each UIElement that builds its own peer. Elements without a peer are looked
 * through, and become a peer of this class only when nothing beneath them yields one.
 */
using System.Collections.Generic;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows;


namespace OBNELIN.Marker.VectorGraphicElement
{
    public class GenericAutomationPeer : UIElementAutomationPeer
    {
        public GenericAutomationPeer(UIElement owner)
            : base(owner)
        {
        }
        protected override List<AutomationPeer> GetChildrenCore()
        {
            List<AutomationPeer> childrenPeers = new List<AutomationPeer>();
            childrenPeers.AddRange(GetChildPeers(Owner));
            return childrenPeers;
        }

        private IList<AutomationPeer> GetChildPeers(UIElement element)
        {
            List<AutomationPeer> peers = new List<AutomationPeer>();
            // Visual children that are not UIElements are skipped, together with their whole
            // subtree.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                UIElement child = VisualTreeHelper.GetChild(element, i) as UIElement;
                if (child != null)
                {
                    AutomationPeer peer = CreatePeerForElement(child);
                    if (peer != null)
                        peers.Add(peer);
                    else
                    {
                        // Peers found below a peerless child are flattened into this level. A
                        // peerless leaf gets a GenericAutomationPeer, whose own child list then
                        // comes back empty.
                        IList<AutomationPeer> childPeers = GetChildPeers(child);
                        if (childPeers.Count > 0)
                            peers.AddRange(childPeers);
                        else
                            peers.Add(new GenericAutomationPeer(child));
                    }
                }
            }
            return peers;
        }
    }
}
