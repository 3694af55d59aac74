// Stand-in for the IrisSkin skin engine, a commercial skin renderer that no registry
// serves. It keeps the skins and which one is applied, and draws nothing. It accepts
// no serial number as registered.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Sunisoft.IrisSkin
{
    public class SkinEngine : Component
    {
        public SkinEngine(Component owner) { }

        public List<SkinCollectionItem> AddtionalBuiltInSkins { get; } = new List<SkinCollectionItem>();
        public string SerialNumber { get; set; }
        public string SkinFile { get; set; }
        public Stream SkinStreamMain { get; set; }
        public bool Active { get; set; }
        public int AppliedSkin { get; private set; } = -1;

        public void ApplyAdditionalBuiltInSkins(int index)
        {
            SkinStreamMain = AddtionalBuiltInSkins[index].SkinSteam;
            AppliedSkin = index;
        }
    }

    public class SkinCollectionItem
    {
        public string SkinPassword { get; set; }
        public MemoryStream SkinSteam { get; set; }
    }
}
