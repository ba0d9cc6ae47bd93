/*
 * Public fields filled by PopulateFields from a GetViewInfo reply by field name; fields the reply
 * leaves out keep their defaults.
 */
namespace CcWanPipesClientLib
{
    public class WanViewInfo
    {
        public bool bInView;
        public string viewTag;
        public string viewRoot;
        public bool bUcmView;
        public string activitySelector;
        public string activityHeadline;
        public string bstrStreamName;
        public string bstrParentName;
        public string bstrProjectName;
        public bool bIsAutomaticView;
    }
}
