/*
 * Declares a SignalR hub class that adds no server methods of its own.
 */
using Microsoft.AspNet.SignalR;

namespace EvleTra {

    public class Clienthub : Hub {

    }
}
