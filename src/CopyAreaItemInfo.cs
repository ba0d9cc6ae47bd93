/*
 * Public fields filled by PopulateFields from a GetItemInfo reply, one per key name; fields the
 * reply does not name keep their defaults.
 */
namespace CcWanPipesClientLib
{
    public class CopyAreaItemInfo
    {
        public bool isValid;
        public bool isElement;
        public bool isFile;
        public string viewTag;
        public bool isUcmView;
        public bool isCheckedOut;
        public bool isReserved;
        public bool isHijacked;
        public string relativePname;
    }
}
