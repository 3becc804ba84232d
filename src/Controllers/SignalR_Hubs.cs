/*
 * Relays realtime notifications between SignalR clients. RealtimeStateHub forwards object-change
 * notices to all other clients and version notices to every client. RealtimeEventPushHub keeps
 * static connection sets and a map from event guid to subscribers, keyed by connection id. Hub
 * instances are created per call, so this shared state lives in static fields, and each collection
 * is locked on itself. SubscribeToEvent fills the map, TriggerEvent reads it, and disconnects
 * prune it.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Web;

namespace AppCompleteGeneric.Controllers {
    public class RealtimeStateHub : Hub {

        public void RealtimeChangeInClient(object objectid, int classid, int featureindex) {
            // Others excludes the sender, which already holds the change.
            Clients.Others.SendAsync("RealtimeStateUpdate", objectid, classid, featureindex);
        }

        public void AllIsWellLatestVersionId(string guid, int version) {
            // All includes the caller.
            Clients.All.SendAsync("AllIsWellLatestVersionId", guid, version);
        }
    }


    public class RealtimeEventPushHub : Hub {
        public override System.Threading.Tasks.Task OnConnectedAsync() {
            lock(Connected) {
                Connected.Add(Context.ConnectionId);
            }
            return base.OnConnectedAsync();
        }

        public static HashSet<string> Connected = new HashSet<string>();
        public static HashSet<string> Stopped = new HashSet<string>();
        public static HashSet<string> Disconnected = new HashSet<string>();
        /// <summary>
        /// Event guid maps to connection id, which maps to that connection's id and cookie. The
        /// cookie is echoed back with each event.
        /// </summary>
        public static Dictionary<string, Dictionary<string, ClientAndCookie>> GroupsDict = new Dictionary<string, Dictionary<string, ClientAndCookie>>();
        public class ClientAndCookie {
            public string ClientId {
                get; set;
            }
            public string ClientCookie {
                get; set;
            }
        }

        /// <summary>
        /// The connection is removed from every event group. Groups left with no subscribers stay
        /// in the map.
        /// </summary>
        public override System.Threading.Tasks.Task OnDisconnectedAsync(Exception exception) {
            lock(Connected) {
                Connected.Remove(Context.ConnectionId);
            }
            lock(Stopped) {
                // A connection id is never used again, so only the latest stopped ids are kept.
                if(Stopped.Count >= 1000) Stopped.Clear();
                Stopped.Add(Context.ConnectionId);
            }
            lock(GroupsDict) {
                foreach(var subscribers in GroupsDict.Values) {
                    subscribers.Remove(Context.ConnectionId);
                }
            }
            return base.OnDisconnectedAsync(exception);
        }
        /// <summary>
        /// An existing subscription for this connection is replaced, so the latest cookie wins.
        /// </summary>
        public void SubscribeToEvent(string eventguid, string clientcookie) {
            lock(GroupsDict) {
                if(!GroupsDict.ContainsKey(eventguid)) GroupsDict.Add(eventguid, new Dictionary<string, ClientAndCookie>());
                if(!GroupsDict[eventguid].ContainsKey(Context.ConnectionId)) GroupsDict[eventguid].Add(Context.ConnectionId, new ClientAndCookie {
                    ClientId = Context.ConnectionId,
                    ClientCookie = clientcookie
                });
                else GroupsDict[eventguid][Context.ConnectionId] = new ClientAndCookie {
                    ClientId = Context.ConnectionId,
                    ClientCookie = clientcookie
                };
                // The comparison ignores case, so a cookie of "EndSubscription" lowers to
                // "endsubscription" and removes the entry just added. A null or empty cookie
                // unsubscribes in the same way.
                if(string.IsNullOrEmpty(clientcookie) || clientcookie.ToLower() == "endsubscription") {
                    GroupsDict[eventguid].Remove(Context.ConnectionId);
                }
            }
        }

        /// <summary>
        /// Each subscriber gets the event data together with its own stored cookie.
        /// </summary>
        public void TriggerEvent(string eventguid, string eventData, bool eventRemoveAfterSend) {
            lock(GroupsDict) {
                Dictionary<string, ClientAndCookie> dic;
                if(GroupsDict.TryGetValue(eventguid, out dic)) {
                    foreach(ClientAndCookie client in dic.Values) {
                        Clients.Client(client.ClientId).SendAsync("ReceiveEvent",
                            eventguid,
                            client.ClientCookie,
                            eventData
                            );
                    }
                }
                // The removal drops the whole group, all subscribers included, and it runs even
                // when the guid had no group.
                if(eventRemoveAfterSend) GroupsDict.Remove(eventguid);
            }
        }
    }



}
