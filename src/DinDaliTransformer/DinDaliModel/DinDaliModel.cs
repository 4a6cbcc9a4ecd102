/*
 * Plain data classes form a tree in which a device holds loops and each loop holds groups, and the
 * constructors start each list empty so items can be added without null checks.
 */
using System.Collections.Generic;

namespace DinDaliTransformer.DinDaliModel
{
    class DinDaliDevice
    {
        public string IpId;
        public string FriendlyName;
        public List<DinDaliLoop> Loops;

        public DinDaliDevice()
        {
            Loops = new List<DinDaliLoop>();
        }
    }

    class DinDaliLoop
    {
        public int LoopNumber;
        public int CctRecall;
        public int FadeRate;
        public List<DinDaliGroup> Groups;

        public DinDaliLoop()
        {
            Groups = new List<DinDaliGroup>();
        }
    }

    class DinDaliGroup
    {
        public int GroupNumber;
        public string FriendlyName;
        public int CctMin;
        public int CctMax;

        public bool IsTwoChannel
        {
            // Both bounds must be above zero, so CctMin 2700 with CctMax 0 yields false.
            get { return CctMin > 0 && CctMax > 0; }
        }
    }
}
