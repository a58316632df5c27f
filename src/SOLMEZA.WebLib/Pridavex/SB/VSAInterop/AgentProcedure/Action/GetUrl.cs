/*
 * Describes fetching a URL and saving the result on the agent. The constructor writes the URL to
 * Param1 and the target path to Param2 directly, the same slots that Url and TargetPath expose.
 */
using System;
namespace Pridavex.SB.VSAInterop.AgentProcedure.Action
{
    public class GetUrl : ScriptAction
    {
        public GetUrl() {
        }

        public GetUrl(String sourceUrl, String targetPath) {
            Param1 = sourceUrl;
            Param2 = targetPath;
        }

        public override ActionTypeEnum ActionType
        {
            get
            {
                return ActionTypeEnum.GetURL;
            }
        }

        public virtual String Url
        {
            get { return Param1; }
            set { Param1 = value; }
        }

        public virtual String TargetPath
        {
            get { return Param2; }
            set { Param2 = value; }
        }
        
        public override string ToString()
        {
            return string.Format("Http Get Page '{0}' and write to client file {1}", Url, TargetPath);
        }
    }
}
