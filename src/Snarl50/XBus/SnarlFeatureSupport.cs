/*
 * Named list of supported features, empty unless a list is supplied.
 */
using System;
using System.Collections.Generic;

namespace Snarl50.XBus
{
    public class SnarlFeatureSupport
    {
        public List<String> Features = new List<string>();


        public SnarlFeatureSupport()
        {
        }


        public SnarlFeatureSupport( List<String> features )
        {
            // A null argument is ignored and the empty default is kept, so Features is not null
            // after construction.
            if (features != null) Features = features;
        }
    }
}
