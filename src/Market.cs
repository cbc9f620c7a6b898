/*
 * Runs a world-wide market on the server, where all listings, purchase orders and per-player
 * Collect boxes live and are saved to a per-world text file. Clients send requests through Act and
 * Hello as routed RPCs. OnAct validates each one against the player id behind the sending peer,
 * moves items and coins into Collect boxes, then saves and broadcasts the board. Items travel as
 * base64 single-slot inventory packages, made by Pack and read by Unpack. A box only reaches a
 * client through Give, which sends its contents and empties it on the server, and Receive then
 * adds them to the local inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>
/// The Market: a shared board of merchandise for the whole world, kept by the
/// server so everyone sees the same one, saved on the host's disk. Sellers and
/// buyers are known by player id, never display names, which aren't unique.
///
/// Sides: listings (for coins, a trade, or either) and orders, standing
/// purchase requests whose coins are held until filled or withdrawn.
///
/// Custody: when you list an item it is taken. Cancel, admin removal, a
/// purchase, expiry: it comes back through the Collect box. The market fee is
/// held out of every coin payment.
///
/// Operators: the world's host plus anyone on its admin list may remove any
/// listing or order.
/// </summary>
public static class Market
{
    /// <summary>
    /// Filled on each client from the box RPC; these are counts only, and the contents arrive
    /// separately through the give RPC.
    /// </summary>
    public static int MyBoxCoins, MyBoxItems;   // own Collect box, for the UI
    /// <summary>
    /// Raised after board state, box counts or a delivery arrive, so open UI can redraw.
    /// </summary>
    public static event Action Changed;

    const string StateRpc = "cb_mkt_state";
    const string HelloRpc = "cb_mkt_hello";
    const string ActRpc = "cb_mkt_act";
    const string BoxRpc   = "cb_mkt_box";
    const string GiveRpc  = "cb_mkt_give";
    const string NoteRpc  = "cb_mkt_note";

    public static readonly List<Listing> Listings = new List<Listing>();
    public static readonly List<Order> Orders = new List<Order>();
    /// <summary>
    /// Collect boxes keyed by player id. They are kept only on the server and saved to disk, and
    /// are never part of the broadcast state.
    /// </summary>
    static readonly Dictionary<long, Box> s_boxes = new Dictionary<long, Box>();
    /// <summary>
    /// One counter serves both listings and orders, so an id is unique across both lists. It is
    /// persisted as the N row.
    /// </summary>
    static int s_nextId = 1;
    internal static readonly string[] Blocked = { "CB_SkyKey" }; // keys don't trade

    public class Listing
    {
        public int Id; public long Seller; public string SellerName = "";
        /// <summary>
        /// A base64 package from Pack. It is handed back verbatim on cancel, expiry or purchase, so
        /// the item keeps its exact data.
        /// </summary>
        public string Item = "";                  // serialised ItemDrop.ItemData
        public string Prefab = ""; public int Stack = 1; public int Quality = 1;
        public int Price;                         // coins, 0 free
        public string Trade = "";                 // "prefab:amount:minq;..." or ""
        public long Posted;                       // UTC ticks, for expiry
    }
    public class Order
    {
        public int Id; public long Buyer; public string BuyerName = "";
        public string Prefab = ""; public int Amount = 1; public int MinQuality = 1;
        public int Pay;                           // coins escrowed
        public long Posted;
    }
    public class Box { public long Player; public int Coins; public List<string> Items = new List<string>(); }

    /// <summary>
    /// Falls back to 5 percent, 10 listings and 7 days while the config entries are not yet bound.
    /// </summary>
    static int Fee => Plugin.MarketFee != null ? Plugin.MarketFee.Value : 5;
    static int MaxListings => Plugin.MarketMaxListings != null ? Plugin.MarketMaxListings.Value : 10;
    static float Days => Plugin.MarketDays != null ? Plugin.MarketDays.Value : 7f;

    // ---- serialisation -----------------------------------------------

    public static string Pack(ItemDrop.ItemData it)
    {
        // A throwaway one-slot inventory lets the game's own inventory save format carry the whole
        // item, custom data included.
        var inv = new Inventory("cb_mkt", null, 1, 1);
        // The clone is placed at slot 0,0 and marked unequipped, so the caller's item is left
        // untouched and the package always unpacks into the single slot.
        var c = it.Clone();
        c.m_gridPos = new Vector2i(0, 0);
        c.m_equipped = false;
        inv.GetAllItems().Add(c);
        var pkg = new ZPackage();
        inv.Save(pkg);
        return Convert.ToBase64String(pkg.GetArray());
    }
    /// <summary>
    /// Cache of parsed packages keyed by their base64 text. It is wiped once it holds more than 500
    /// entries, so it cannot grow without limit.
    /// </summary>
    static readonly Dictionary<string, ItemDrop.ItemData> s_unpacked = new Dictionary<string,ItemDrop.ItemData>();
    public static ItemDrop.ItemData Unpack(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Callers always get a clone, so changing a returned item never changes the cached copy.
        if (s_unpacked.TryGetValue(s, out var cached)) return cached.Clone();
        try
        {
            var inv = new Inventory("cb_mkt", null, 1, 1);
            inv.Load(new ZPackage(Convert.FromBase64String(s)));
            var it = inv.GetAllItems().FirstOrDefault();
            // An empty or unreadable package gives null. Callers treat null as "not an item": the
            // list action refuses it, and trade matching and Receive skip it.
            if (it != null) { if (s_unpacked.Count > 500) s_unpacked.Clear(); s_unpacked[s] = it; return it.Clone(); }
        }
        catch (Exception e) { Plugin.Log.LogWarning("market: unreadable item: " + e.Message); }
        return null;
    }
    public static string Name(ItemDrop.ItemData it) =>
        it != null ? (Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name) : "?";

    /// <summary>Parse "prefab:amount:minq;prefab:amount:minq".</summary>
    public static List<(string prefab, int amount, int minq)> ParseTrade(string t)
    {
        // For example "Wood:20;Iron:5:2" gives (Wood,20,1) and (Iron,5,2). A term with no amount
        // or an amount of 0 or less is dropped, and a missing or bad quality becomes 1.
        var list = new List<(string, int, int)>();
        if (string.IsNullOrEmpty(t)) return list;
        foreach (var term in t.Split(';'))
        {
            var r = term.Split(':');
            if (r.Length < 2 || !int.TryParse(r[1], out int n) || n <= 0) continue;
            // A failed TryParse sets q to 0, which Mathf.Max then lifts to 1.
            int q = 1; if (r.Length > 2) int.TryParse(r[2], out q);
            list.Add((r[0], n, Mathf.Max(1, q)));
        }
        return list;
    }

    /// <summary>Item prefab name a player typed, resolved the same way the
    /// picker does (prefab name or localized display name, substring allowed):
    /// so requesting an order works on what the player sees, not internal ids.</summary>
    public static string FindPrefab(string typed)
    {
        if (ObjectDB.instance == null || string.IsNullOrWhiteSpace(typed)) return null;
        // An exact prefab or display-name match wins at once. Otherwise the first item in ObjectDB
        // order whose name starts with the typed text is returned, or null if none does.
        var q = typed.Trim().ToLowerInvariant();
        string soft = null;
        foreach (var go in ObjectDB.instance.m_items)
        {
            var idrop = go ? go.GetComponent<ItemDrop>() : null;
            if (idrop == null) continue;
            string display = Name(idrop.m_itemData).ToLowerInvariant();
            if (go.name.ToLowerInvariant() == q || display == q) return go.name;
            if (soft == null && (display.StartsWith(q) || go.name.ToLowerInvariant().StartsWith(q))) soft = go.name;
        }
        return soft;
    }

    public static string PrefabName(string prefab)
    {
        var g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var i = g ? g.GetComponent<ItemDrop>() : null;
        // Gives back the raw prefab name when the prefab is unknown or ObjectDB isn't loaded yet.
        return i ? Name(i.m_itemData) : prefab;
    }

    // ---- RPC ----------------------------------------------------------

    public static void Init()
    {
        // Registration happens once per ZRoutedRpc instance. A new session creates a new instance,
        // which registers again, while repeated calls within one session do nothing.
        if (ZRoutedRpc.instance == null || s_rpcFor == ZRoutedRpc.instance) return;
        s_rpcFor = ZRoutedRpc.instance;

        ZRoutedRpc.instance.Register<string>(StateRpc, (s, text) =>
        {
            // The server holds the real state, so it never overwrites it from a broadcast; it
            // still raises Changed for its own UI.
            if (!ZNet.instance.IsServer()) LoadState(text, false);
            Changed?.Invoke();
        });
        ZRoutedRpc.instance.Register(HelloRpc, OnHello);
        ZRoutedRpc.instance.Register<string, string, string>(ActRpc, OnAct);
        ZRoutedRpc.instance.Register<int, int>(BoxRpc, (_, c, n) => { MyBoxCoins = c; MyBoxItems = n; Changed?.Invoke(); });
        ZRoutedRpc.instance.Register<string>(GiveRpc, (_, payload) => Receive(payload));
        ZRoutedRpc.instance.Register<string>(NoteRpc, (_, msg) =>
        {
            var p = Player.m_localPlayer;
            p?.Message(MessageHud.MessageType.Center, msg, 0, null);
        });

        // Only the server reads the save file. Clients get the board through the state RPC.
        if (ZNet.instance.IsServer()) LoadFile();
        Plugin.Log.LogInfo("market: ready");
    }
    /// <summary>
    /// The ZRoutedRpc instance the handlers were last registered on.
    /// </summary>
    static ZRoutedRpc s_rpcFor;
    /// <summary>
    /// Game time before which Expire does nothing.
    /// </summary>
    static float s_nextExpire;

    public static void Hello()
    {
        // Init runs first so the reply handlers are registered before the server answers.
        Init();
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), HelloRpc);
    }
    public static void Act(string what, string a = "", string b = "")
    {
        Init();
        // Null strings become "" so the RPC always carries three strings.
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ActRpc, what, a ?? "", b ?? "");
    }

    // ---- identity: player id, never name ----

    static bool Who(long sender, out long id, out string name)
    {
        id = 0; name = null;
        // The host's own calls come from its own UID, and there is no peer entry for them, so the
        // local player supplies the id.
        if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
        { id = Player.m_localPlayer.GetPlayerID(); name = Player.m_localPlayer.GetPlayerName(); return true; }
        var peer = ZNet.instance.GetPeer(sender);
        var zdo = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
        if (zdo == null) return false;
        id = zdo.GetLong(ZDOVars.s_playerID);
        name = peer.m_playerName;
        // A peer whose character ZDO is missing or has no player id is rejected, and OnAct then
        // ignores the request.
        return id != 0;
    }

    static bool IsAdmin(long sender)
    {
        if (sender == ZNet.GetUID()) return true;                      // host
        var peer = ZNet.instance.GetPeer(sender);
        // Other peers count as admins when their socket host name is on the world's admin list.
        return peer != null && ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetSocket().GetHostName());
    }

    // ---- actions (server side) ----

    static void OnHello(long sender)
    {
        if (!ZNet.instance.IsServer()) return;
        Expire();
        // Only the public board is sent. The asker then gets just its own box counts.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, StateRpc, State(false));
        if (Who(sender, out long me, out _)) SendBox(sender, me);
    }

    static void Note(long peer, string msg) => ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoteRpc, msg);

    static Box BoxOf(long player)
    {
        // Creates an empty box on first use, so every player id has one.
        if (!s_boxes.TryGetValue(player, out var b)) s_boxes[player] = b = new Box { Player = player };
        return b;
    }
    static void SendBox(long peer, long player)
    {
        var b = BoxOf(player);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, BoxRpc, b.Coins, b.Items.Count);
    }
    /// <summary>Deliver a box's contents and empty it: the server half of custody.</summary>
    static void Give(long peer, long player)
    {
        var b = BoxOf(player);
        // An empty box is not sent. The client still gets fresh counts so its UI is correct.
        if (b.Coins <= 0 && b.Items.Count == 0) { SendBox(peer, player); return; }
        string payload = b.Coins.ToString() + "\t" + string.Join("\t", b.Items);
        // The box is emptied and saved before the payload leaves, so a restart cannot deliver the
        // same contents twice.
        b.Coins = 0; b.Items.Clear();
        Save();
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, GiveRpc, payload);
        SendBox(peer, player);
    }

    static void Broadcast()
    {
        string text = State(false);
        // A target of 0 sends the state to every peer. Boxes are left out.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, StateRpc, text);
    }

    static void Log(string line)
    {
        // The market's own log file is written on a best-effort basis: a failed write is ignored,
        // and the line still reaches the plugin log.
        try { System.IO.File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\n"); } catch { }
        Plugin.Log.LogInfo("market: " + line);
    }

    static void OnAct(long sender, string what, string a, string b)
    {
        if (!ZNet.instance.IsServer()) return;
        if (!Who(sender, out long me, out string myName)) return;
        Expire();
        // Set to false by any branch that leaves the board unchanged, so the save and broadcast at
        // the end are skipped.
        bool dirty = true;

        switch (what)
        {
            // The client has already taken the item, so a refusal must return it through the
            // Collect box rather than drop it.
            case "list":   // a = serialised item, b = price|trade
            {
                var item = Unpack(a);
                // For example b = "100|Wood:20" gives price 100 and trade Wood:20, and b =
                // "0|Wood:20" gives a trade-only listing.
                var terms = b.Split('|');
                int price = int.TryParse(terms[0], out var p) ? p : 0;
                string trade = terms.Length > 1 ? terms[1] : "";
                // Checks run in order: unreadable item, too many of the seller's listings, neither
                // a price nor a valid trade, then CannotList. The first refusal found is the one
                // reported.
                string refusal = item == null ? "That item couldn't be read." :
                    Listings.Count(l => l.Seller == me) >= MaxListings ? $"You already have {MaxListings} listings." :
                    price <= 0 && ParseTrade(trade).Count == 0 ? "Set a price in coins, a trade, or both." :
                    CannotList(item);
                // A refused but readable item goes back through the box and is delivered at once.
                // An unreadable one is not put in the box.
                if (refusal != null) { if (item != null) BoxOf(me).Items.Add(a); Note(sender, refusal + " (It's in your Collect box.)"); Give(sender, me); break; }
                var l = new Listing { Id = s_nextId++, Seller = me, SellerName = myName, Item = a,
                    Prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "", Stack = item.m_stack,
                    Quality = item.m_quality, Price = Mathf.Max(0, price), Trade = trade, Posted = DateTime.UtcNow.Ticks };
                Listings.Add(l);
                Log($"{myName} listed {l.Stack}x {l.Prefab} q{l.Quality} for {(l.Price > 0 ? (l.Price + " coins") : "")}{(l.Price > 0 && trade != "" ? " or " : "")}{trade} (#{l.Id})");
                Note(sender, "Listed: " + Name(item) + (l.Stack > 1 ? " x" + l.Stack : ""));
                break;
            }
            case "cancel":
            {
                var l = Listings.FirstOrDefault(x => x.Id.ToString() == a);
                bool admin = IsAdmin(sender);
                // An unknown id or a stranger's listing is ignored without reply. Admins can
                // remove any listing.
                if (l == null || (l.Seller != me && !admin)) { dirty = false; break; }
                Listings.Remove(l);
                // The item always returns to the seller's box, even when an admin removes it.
                BoxOf(l.Seller).Items.Add(l.Item);
                Log($"{myName} {(l.Seller == me ? "cancelled" : "(admin) removed")} listing #{l.Id} ({l.Prefab})");
                // Only the seller's own cancel delivers the box straight away. After an admin
                // removal the seller collects it later.
                if (l.Seller == me) Give(sender, me); else Note(sender, "Listing removed; it's back in the seller's Collect box.");
                break;
            }
            // The client has already taken the coins or items it offers, so every outcome must put
            // them somewhere: the seller's box on success, the buyer's box on failure.
            case "buy":    // a = listing id, b = "coins:N" or "trade:" + comma list of packed items
            {
                var l = Listings.FirstOrDefault(x => x.Id.ToString() == a);
                bool byCoins = b.StartsWith("coins:");
                // Any b that does not start with "coins:" pays 0 coins. Only "trade:" yields
                // offered items.
                int pay = byCoins && int.TryParse(b.Substring(6), out var c) ? c : 0;
                var given = !byCoins && b.StartsWith("trade:")
                    ? b.Substring(6).Split(',').Where(x => x != "").ToList() : new List<string>();
                var bBox = BoxOf(me);

                bool ok = l != null && l.Seller != me &&
                    (byCoins ? l.Price > 0 && pay >= l.Price : TradeMet(l.Trade, given));
                if (!ok)
                {
                    // Return their payment/items, say why, leave it on the board.
                    bBox.Coins += pay; bBox.Items.AddRange(given);
                    Note(sender, l == null ? "Someone else got there first." :
                        l.Seller == me ? "That's your own listing." : "That isn't what the seller asked for.");
                    Give(sender, me); dirty = false; break;
                }
                // Removing the listing before paying out means a second buyer of the same id finds
                // nothing and is refunded.
                Listings.Remove(l);
                bBox.Items.Add(l.Item);
                var sBox = BoxOf(l.Seller);
                // The fee is rounded down. For example, 250 coins at 5 percent is 12.5, so the fee
                // is 12 and the seller's box gets 238.
                int fee = byCoins ? Mathf.FloorToInt(pay * Fee / 100f) : 0;
                if (byCoins) { sBox.Coins += pay - fee; bBox.Coins = bBox.Coins; /* their own pay stays as spent locally */ }
                else sBox.Items.AddRange(given);
                Log($"{myName} bought #{l.Id} ({l.Stack}x {l.Prefab}) from {l.SellerName} for {(byCoins ? pay + " coins (fee " + fee + ")" : "a trade")}");
                Note(sender, $"Bought from {l.SellerName}.");
                Give(sender, me);
                // PeerOf returns 0 when the seller is offline. Their earnings then wait in the
                // box, and they are notified only if online.
                long seller = PeerOf(l.Seller);
                if (seller != 0) { Note(seller, $"{myName} bought your {PrefabName(l.Prefab)}. Collect your earnings at a Market Stone."); SendBox(seller, l.Seller); }
                break;
            }
            case "collect":
                Give(sender, me);
                dirty = false;
                break;
            // The buyer's coins are already taken on the client and are held in Pay until the
            // order is filled, withdrawn or expired.
            case "order":  // a = prefab|min|quality, b = pay
            {
                var t = a.Split('|');
                int pay = int.TryParse(b, out var pp) ? pp : 0;
                int min = t.Length > 1 && int.TryParse(t[1], out var mm) ? mm : 0;
                int q = t.Length > 2 && int.TryParse(t[2], out var qq) ? qq : 1;
                // The prefab must exist, the amount and pay must be positive, and the buyer must
                // be under the same cap used for listings. Otherwise the coins go back through the
                // box.
                if (t.Length == 0 || ObjectDB.instance.GetItemPrefab(t[0]) == null || min <= 0 || pay <= 0 ||
                    Orders.Count(o => o.Buyer == me) >= MaxListings)
                { BoxOf(me).Coins += pay; Note(sender, "That order couldn't be posted (coins returned)."); Give(sender, me); dirty = false; break; }
                var o = new Order { Id = s_nextId++, Buyer = me, BuyerName = myName, Prefab = t[0], Amount = min, MinQuality = Mathf.Max(1, q), Pay = pay, Posted = DateTime.UtcNow.Ticks };
                Orders.Add(o);
                Log($"{myName} wants {min}x {o.Prefab} q{o.MinQuality}+ for {pay} coins (#{o.Id})");
                Note(sender, $"Wanted: {PrefabName(o.Prefab)} x{min}, paying {pay} coins");
                break;
            }
            case "withdraw":
            {
                var o = Orders.FirstOrDefault(x => x.Id.ToString() == a);
                if (o == null || (o.Buyer != me && !IsAdmin(sender))) { dirty = false; break; }
                Orders.Remove(o);
                // Escrowed coins go to the buyer's box. They are delivered at once only when the
                // buyer withdraws the order; after an admin withdrawal they wait there.
                BoxOf(o.Buyer).Coins += o.Pay;
                Log($"{myName} withdrew order #{o.Id}");
                if (o.Buyer == me) Give(sender, me);
                break;
            }
            case "fill":   // a = order id, b = comma list of packed items given
            {
                var o = Orders.FirstOrDefault(x => x.Id.ToString() == a);
                var given = b.Split(',').Where(x => x != "").ToList();
                var gBox = BoxOf(me);
                // The order is checked as a one-term trade, so the filler's items must together
                // reach Amount at MinQuality or better.
                bool ok = o != null && o.Buyer != me && TradeMet($"{o.Prefab}:{o.Amount}:{o.MinQuality}", given);
                if (!ok)
                {
                    gBox.Items.AddRange(given);
                    Note(sender, o == null ? "That order is already filled." : "Those aren't the items wanted.");
                    Give(sender, me); dirty = false; break;
                }
                Orders.Remove(o);
                // The delivered items, including any extra beyond Amount, go to the buyer's box.
                // The filler is paid the escrow minus the fee.
                BoxOf(o.Buyer).Items.AddRange(given);
                // Same rounding as for a coin purchase. For example, Pay 99 at 5 percent is 4.95,
                // so the fee is 4 and the filler gets 95.
                int fee = Mathf.FloorToInt(o.Pay * Fee / 100f);
                gBox.Coins += o.Pay - fee;
                Log($"{myName} filled order #{o.Id} ({o.Amount}x {o.Prefab}) for {o.BuyerName}: {o.Pay} coins (fee {fee})");
                Note(sender, $"Sold to {o.BuyerName} for {o.Pay - fee} coins.");
                Give(sender, me);
                long buyer = PeerOf(o.Buyer);
                if (buyer != 0) { Note(buyer, $"{myName} filled your order for {PrefabName(o.Prefab)}. Collect it at a Market Stone."); SendBox(buyer, o.Buyer); }
                break;
            }
            default: dirty = false; break;
        }
        if (dirty) { Save(); Broadcast(); }
    }

    /// <summary>Why an item can't be listed, or null if it can.</summary>
    internal static string CannotList(ItemDrop.ItemData it)
    {
        // Items are refused if their prefab is on the Blocked list, or if they carry one of the
        // two custom-data markers checked below.
        var n = it.m_dropPrefab ? it.m_dropPrefab.name : "";
        if (System.Array.IndexOf(Blocked, n) >= 0) return "That can't be sold.";
        if (it.m_customData != null && it.m_customData.ContainsKey("cb.out")) return "Its companion is out: recall it first.";
        if (it.m_customData != null && it.m_customData.ContainsKey("cb.townlink")) return "It's working at a Town Shrine.";
        return null;
    }

    static bool TradeMet(string trade, List<string> given)
    {
        var want = ParseTrade(trade);
        // An empty or unparsable trade never matches, so a coin-only listing cannot be bought
        // through the trade path.
        if (want.Count == 0) return false;
        // Unreadable packages are ignored. Stacks of the same prefab at high enough quality are
        // added together per term. For example, 12 and 10 Wood meet Wood:20.
        var got = given.Select(Unpack).Where(x => x != null).ToList();
        foreach (var (prefab, amount, minq) in want)
            if (got.Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == prefab && x.m_quality >= minq).Sum(x => x.m_stack) < amount)
                return false;
        return true;
    }

    static long PeerOf(long player)
    {
        // The host player has no peer entry, so the server's own UID stands in for it. A return of
        // 0 means the player is not connected.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == player) return ZNet.GetUID();
        foreach (var p in ZNet.instance.GetPeers())
        {
            var z = ZDOMan.instance.GetZDO(p.m_characterID);
            if (z != null && z.GetLong(ZDOVars.s_playerID) == player) return p.m_uid;
        }
        return 0;
    }

    // ---- expiry -------------------------------------------------------

    static void Expire()
    {
        // Runs at most once per 60 seconds of game time, however many actions arrive.
        if (Time.time < s_nextExpire) return;
        s_nextExpire = Time.time + 60f;
        // A day is 864,000,000,000 ticks, because a tick is 100 ns. With 7 days, anything posted
        // over 7 × 864e9 ticks ago expires.
        long cutoff = DateTime.UtcNow.Ticks - (long)(Days * 864000000000f);
        bool any = false;
        // ToList copies the matches first, so the list can be changed while looping over them.
        foreach (var l in Listings.Where(x => x.Posted < cutoff).ToList())
        { Listings.Remove(l); BoxOf(l.Seller).Items.Add(l.Item); Log($"listing #{l.Id} expired"); any = true; }
        foreach (var o in Orders.Where(x => x.Posted < cutoff).ToList())
        { Orders.Remove(o); BoxOf(o.Buyer).Coins += o.Pay; Log($"order #{o.Id} expired"); any = true; }
        if (any) { Save(); Broadcast(); }
    }

    // ---- persistence --------------------------------------------------

    static string State(bool withBoxes)
    {
        var sb = new System.Text.StringBuilder();
        // Row layout: N holds the next id; L is a listing with 11 fields; O is an order with 9
        // fields; B is a box with player, coins and a comma-joined item list. The base64 packages
        // contain no tab, newline or comma.
        sb.Append("N\t").Append(s_nextId).Append('\n');
        foreach (var l in Listings)
            sb.Append("L\t").Append(l.Id).Append('\t').Append(l.Seller).Append('\t').Append(Clean(l.SellerName)).Append('\t')
              .Append(l.Item).Append('\t').Append(l.Prefab).Append('\t').Append(l.Stack).Append('\t').Append(l.Quality).Append('\t')
              .Append(l.Price).Append('\t').Append(Clean(l.Trade)).Append('\t').Append(l.Posted).Append('\n');
        foreach (var o in Orders)
            sb.Append("O\t").Append(o.Id).Append('\t').Append(o.Buyer).Append('\t').Append(Clean(o.BuyerName)).Append('\t')
              .Append(o.Prefab).Append('\t').Append(o.Amount).Append('\t').Append(o.MinQuality).Append('\t').Append(o.Pay).Append('\t').Append(o.Posted).Append('\n');
        // Boxes are written only for the disk copy, and empty boxes are left out.
        if (withBoxes)
            foreach (var b in s_boxes.Values)
                if (b.Coins > 0 || b.Items.Count > 0)
                    sb.Append("B\t").Append(b.Player).Append('\t').Append(b.Coins).Append('\t').Append(string.Join(",", b.Items)).Append('\n');
        return sb.ToString();
    }
    /// <summary>
    /// Names and trade strings are cleaned so that a tab or newline inside them cannot split a row.
    /// </summary>
    static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ');

    /// <summary>One line per record, tab-separated; the packed-item format is
    /// already base64, and names are cleaned of tabs and newlines.</summary>
    static void LoadState(string text, bool withBoxes)
    {
        // A client call keeps its boxes, since withBoxes is false and B rows are skipped. Only the
        // disk load replaces them.
        Listings.Clear(); Orders.Clear();
        if (withBoxes) s_boxes.Clear();
        foreach (var row in (text ?? "").Split('\n'))
        {
            var f = row.Split('\t');
            try
            {
                // Rows that are too short or fail to parse are skipped one by one by the empty
                // catch, so one bad line doesn't lose the rest.
                if (f[0] == "N" && f.Length > 1) int.TryParse(f[1], out s_nextId);
                else if (f[0] == "L" && f.Length >= 11)
                    Listings.Add(new Listing { Id = int.Parse(f[1]), Seller = long.Parse(f[2]), SellerName = f[3],
                        Item = f[4], Prefab = f[5], Stack = int.Parse(f[6]), Quality = int.Parse(f[7]),
                        Price = int.Parse(f[8]), Trade = f[9], Posted = long.Parse(f[10]) });
                else if (f[0] == "O" && f.Length >= 9)
                    Orders.Add(new Order { Id = int.Parse(f[1]), Buyer = long.Parse(f[2]), BuyerName = f[3],
                        Prefab = f[4], Amount = int.Parse(f[5]), MinQuality = int.Parse(f[6]),
                        Pay = int.Parse(f[7]), Posted = long.Parse(f[8]) });
                else if (f[0] == "B" && f.Length >= 4 && withBoxes)
                    s_boxes[long.Parse(f[1])] = new Box { Player = long.Parse(f[1]), Coins = int.Parse(f[2]),
                        Items = f[3].Split(',').Where(x => x != "").ToList() };
            }
            catch { }
        }
    }

    /// <summary>
    /// File names include the world's uid, so each world keeps its own market and log.
    /// </summary>
    static string World => ZNet.World != null ? ZNet.World.m_uid.ToString() : "world";
    static string SavePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "selnovia_market_" + World + ".txt");
    static string LogFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "selnovia_marketlog_" + World + ".txt");

    static void LoadFile()
    {
        try
        {
            if (System.IO.File.Exists(SavePath)) { LoadState(System.IO.File.ReadAllText(SavePath), true); }
            else { Listings.Clear(); Orders.Clear(); s_boxes.Clear(); }
        }
        catch (Exception e) { Plugin.Log.LogWarning("market: load: " + e.Message); }
        Plugin.Log.LogInfo($"market: {Listings.Count} listing(s), {Orders.Count} order(s)");
    }
    static void Save()
    {
        // Rewrites the whole file, boxes included, on each change. A failure is logged and does
        // not stop the action.
        try { System.IO.File.WriteAllText(SavePath, State(true)); }
        catch (Exception e) { Plugin.Log.LogWarning("market: save: " + e.Message); }
    }

    // ---- helpers the UI uses ------------------------------------------

    /// <summary>Pull items out of an inventory, returning them packed.</summary>
    internal static List<string> Take(Inventory inv, string prefab, int amount, int minQ)
    {
        var taken = new List<string>();
        int need = amount;
        // Works on a copy of the item list because RemoveItem changes the inventory. Stacks are
        // split as needed; for example, asking for 30 from stacks of 20 and 20 packs 20 and then
        // 10.
        foreach (var it in inv.GetAllItems().ToList())
        {
            if (need <= 0) break;
            // Equipped items and items below the minimum quality are never taken. If there are not
            // enough, fewer than the amount are returned, so callers check Have first.
            if (it.m_dropPrefab == null || it.m_dropPrefab.name != prefab || it.m_quality < minQ || it.m_equipped) continue;
            int n = Mathf.Min(need, it.m_stack);
            var one = it.Clone(); one.m_stack = n;
            taken.Add(Pack(one));
            inv.RemoveItem(it, n);
            need -= n;
        }
        return taken;
    }
    internal static int Have(Inventory inv, string prefab, int minQ) =>
        inv.GetAllItems().Where(x => x.m_dropPrefab != null && x.m_dropPrefab.name == prefab && x.m_quality >= minQ && !x.m_equipped).Sum(x => x.m_stack);
    /// <summary>
    /// Coins are counted like any other item, through the same rules as Have.
    /// </summary>
    public static int Coins(Inventory inv) => Have(inv, "Coins", 1);

    // ---- receiving a box ----

    static void Receive(string payload)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        var inv = p.GetInventory();
        var parts = payload.Split('\t');
        // The payload is the coin count, then one package per tab-separated field, matching what
        // Give builds.
        int coins = parts.Length > 0 && int.TryParse(parts[0], out var c) ? c : 0;
        int items = 0;
        if (coins > 0)
        {
            var cp = ObjectDB.instance.GetItemPrefab("Coins");
            var cd = cp.GetComponent<ItemDrop>().m_itemData.Clone();
            cd.m_dropPrefab = cp;        // a paid-out ItemData otherwise lacks its drop prefab
            cd.m_stack = coins;
            Put(p, inv, cd);
        }
        for (int i = 1; i < parts.Length; i++)
        {
            // A package that cannot be read is skipped and not counted in the message.
            var it = Unpack(parts[i]);
            if (it == null) continue;
            Put(p, inv, it); items++;
        }
        p.Message(MessageHud.MessageType.TopLeft, "Market: " + (coins > 0 ? coins + " coins" : "") + (coins > 0 && items > 0 ? " and " : "") + (items > 0 ? items + " item(s)" : "") + " collected");
        Changed?.Invoke();
    }
    static void Put(Player p, Inventory inv, ItemDrop.ItemData it)
    {
        int amount = it.m_stack;
        // Anything that doesn't fit in the inventory is dropped one unit in front of the player at
        // chest height, and the player is told.
        if (inv.CanAddItem(it)) inv.AddItem(it);
        else
        {
            ItemDrop.DropItem(it, amount, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            p.Message(MessageHud.MessageType.Center, "Your bags are full: some of it is on the ground.");
        }
    }
}

/// <summary>The server takes market calls from the start, not only once its own player opens a Market Stone
/// (a dedicated server has none).</summary>
[HarmonyPatch(typeof(Game), "Start")]
public static class MarketRegister
{
    /// <summary>
    /// Registers the market handlers as soon as a game starts, so a server with no local player
    /// still answers requests.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix() { Market.Init(); }
}
