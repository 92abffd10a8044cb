/*
 * Plain data holders that describe a plug-in. TransportInfo adds a type, flags and an Ok flag, and
 * SNPHTTP returns one of these from Initialise2.
 */
using System;

namespace Snarl50 {
    public abstract class StandardPluginInfo {
        public string Id = "";
        public string Name = "";
        public string Description = "";
    }


    public class TransportInfo : StandardPluginInfo {
        public TransportTypes Type;
        public TransportFlags Flags;
        public Boolean Ok;
    }
}
