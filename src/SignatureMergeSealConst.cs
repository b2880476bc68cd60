using System.Collections.Generic;

namespace TalmeVio
{
    /// <summary>
    /// The merge-seal JSON: MergerSealInfo travels between the signing and the assembling side
    /// (Base64 of its UTF-8 JSON); MergeSealSignAttr is the signed attribute
    /// 1.3.6.1.4.1.18760.1004.2 that the verifier checks. The field names are the wire names.
    /// </summary>
    public static class SignatureMergeSealConst
    {
        public enum MergerSealType
        {
            Normal = 1,
            MultiPage = 2,
            CrossPage = 3
        }

        public enum MergeSealVersion
        {
            MERGESEAL_VERSION = 1
        }

        public class MergerSealInfo
        {
            public int version;
            public int type;
            public string certEncode;
            /// <summary>Base64 of the signature (CMS).</summary>
            public string signValue;
            /// <summary>Milliseconds since 1970, as java.util.Calendar keeps them.</summary>
            public long signDate;
            public string fieldName;
            public int posX;
            public int posY;
            public int page;
            /// <summary>Base64 of the seal picture.</summary>
            public string image;
            public int imageWidth;
            public int imageHeight;
            /// <summary>The signature's /ByteRange, four numbers.</summary>
            public List<int> byteRange;
            public List<MergerSealInfoItem> seals;
        }

        public class MergerSealInfoItem
        {
            public string fieldName;
            public string image;
            public int imageWidth;
            public int imageHeight;
            public int imageRefIndex;
            public int page;
            public int posX;
            public int posY;
        }

        public class MergeSealSignAttr
        {
            public int version;
            public int type;
            public int page;
            /// <summary>The field's rectangle: x, y, x1, y1.</summary>
            public List<int> rect;
            /// <summary>Hash text of the seal picture; several joined by '|'.</summary>
            public string sealimage;
            public List<MergeSealSignAttrItem> seals;
        }

        public class MergeSealSignAttrItem
        {
            public int page;
            public List<int> rect;
            public string sealimage;
        }
    }
}
