/*
 * Forwards a share request with a title, two sets of position values, a size and exported market
 * info to the native side. No reply is expected, so handleCommand does nothing.
 */
using System.Collections.Generic;
using NativeComm.util;

namespace NativeComm.components
{
    public class Social : BaseComp
    {
        private const int SOCIAL_SHARE = 1;

        public Social(int commId, NComm nComm) : base(commId, nComm)
        {
        }


        /// <summary>
        /// MarketInfo export runs after the fixed keys, so any key it writes with the same name
        /// overwrites them.
        /// </summary>
        public void share(string title, MarketInfo info, int ox, int oy, int xLandscape, int yLandscape, int ow, int oh)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["ti"] = title;
            data["ox"] = ox;
            data["oy"] = oy;
            data["oxl"] = xLandscape;
            data["oyl"] = yLandscape;
            data["ow"] = ow;
            data["oh"] = oh;
            info.export(data);

            send(SOCIAL_SHARE, 0, 0, 0, data);
        }


        /// <summary>
        /// Incoming replies for this component are discarded.
        /// </summary>
        public override void handleCommand(int command, int reqId, int arg1, int arg2, Dictionary<string, object> data)
        {
        }

    }
}
