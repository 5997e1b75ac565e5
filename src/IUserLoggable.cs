/*
 * Defines a single method for appending text messages to a log.
 */
using System;

namespace TestSpMikeCtrl {
    interface IUserLoggable {
        void AppendLog(String message);
    }
}
