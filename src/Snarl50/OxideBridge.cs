/*
 * Defines the surface that the Oxide side calls into, with every operation virtual. The base class
 * returns null from every member, so a subclass only overrides what it supports. R5OxideApiBridge
 * passes Notify on to SnarlGlobals.Notify and leaves Register at the base result. SNPHTTP keeps a
 * bridge and hands it to each listener instance it creates.
 */
using System.Collections.Generic;

namespace Snarl50 {
    /// <summary>
    /// Callers must expect null from any member that a subclass has not overridden.
    /// </summary>
    public class OxideApiBridge {

        public virtual SnarlSupport.SnarlResult Register(Snarl50.Objects.OxideRegistrationContent content, Snarl50.Objects.RegistrationMetadata meta) {
            return null;
        }

        public virtual SnarlSupport.SnarlResult Deregister(Snarl50.Objects.RegistrationMetadata meta) {
            return null;
        }

        public virtual List<Snarl50.Objects.OxideRegistrationInfo> Registrations() {
            return null;
        }

        public virtual Snarl50.Objects.OxideRegistrationInfo Registrations(string guid) {
            return null;
        }

        public virtual SnarlSupport.SnarlResult UpdateEvents(List<Snarl50.Objects.OxideEventContent> events) {
            return null;
        }

        public virtual SnarlSupport.SnarlResult DeleteEvent(string appId, string eventId, Snarl50.Objects.RequestMetadata meta) {
            return null;
        }

        public virtual List<Snarl50.Objects.OxideEventInfo> Events(string appGuid) {
            return null;
        }

        /// <summary>
        /// Despite the name, this two-argument overload returns event info looked up by app and
        /// event guid, not registration info.
        /// </summary>
        public virtual Snarl50.Objects.OxideEventInfo Registrations(string appGuid, string eventGuid) {
            return null;
        }

        public virtual SnarlSupport.SnarlResult Notify(Snarl50.Objects.OxideNotificationContent content, Snarl50.Objects.NotificationMetadata meta) {
            return null;
        }
    }

    public class R5OxideApiBridge : OxideApiBridge {

        /// <summary>
        /// Defers to the base class, so registration still yields null here.
        /// </summary>
        public override SnarlSupport.SnarlResult Register(Snarl50.Objects.OxideRegistrationContent content, Snarl50.Objects.RegistrationMetadata meta) {
            return base.Register(content, meta);
        }

        public override SnarlSupport.SnarlResult Notify(Snarl50.Objects.OxideNotificationContent content, Snarl50.Objects.NotificationMetadata meta) {
            return SnarlGlobals.Notify(content, meta);
        }
    }
}
