using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Godot.Collections;

namespace Sword;

/// <summary>
/// Autoload: fetches the authenticated player's real store entitlements from
/// the backend and feeds them into <see cref="EntitlementService"/> in place
/// of the offline default.
///
/// Flow (Steam build): ask Steam for a web-API auth ticket → GET
/// <c>/v1/me/entitlements</c> with the ticket as hex in the
/// <c>x-steam-auth-ticket</c> header → refresh the local cache. On any failure
/// (no Steam, backend unreachable, non-200) the cached entitlements — seeded
/// at startup — are what stays in effect, degrading to the free default when
/// the cache is empty.
///
/// Dev hooks (logged loudly): debug builds keep the full catalogue unlocked
/// and skip the backend (override with <c>--backend-entitlements</c>);
/// <c>--dev-ticket &lt;hex&gt;</c> runs the real fetch without a live
/// Steamworks singleton.
/// </summary>
public partial class EntitlementSync : Node
{
	const string DefaultBackendUrl = "https://api.game-backend.example";
	const string TicketIdentity = "evlevio-backend";

	string _backendUrl = DefaultBackendUrl;
	BackendEntitlements _source;

	public static EntitlementSync Instance { get; private set; }

	public override void _Ready()
	{
		Instance = this;

		// The backend path runs only when the debug gate is overridden by the flag or by the
		// environment variable set exactly to "1"; release builds always take it.
		if (OS.IsDebugBuild() && !HasFlag("--backend-entitlements") &&
		    OS.GetEnvironment("SWORD_BACKEND_ENTITLEMENTS") != "1")
		{
			GD.Print("[Entitlements] debug build — full catalogue unlocked (pass --backend-entitlements to exercise the backend path)");
			// Returning here leaves _source null and never calls UseSource, so whatever source the
			// service already holds stays in effect.
			return;
		}

		// A trailing slash is trimmed so the path appended in Fetch never produces a double slash.
		_backendUrl = (ArgValue("--backend-url") ?? EnvOrNull("SWORD_BACKEND_URL") ?? DefaultBackendUrl).TrimEnd('/');
		// The cache is installed before any network call, so an offline or failed fetch still
		// leaves a usable owned list.
		_source = BackendEntitlements.FromCache();
		EntitlementService.UseSource(_source);
		GD.Print($"[Entitlements] backend source active (cached owned: {Join(_source.OwnedSkinIds)})");

		// A live Steam singleton takes priority; the dev ticket is consulted only when Steam is
		// missing or unavailable.
		var steam = SteamLobbies.Instance;
		if (steam != null && steam.Available)
		{
			RequestSteamTicket();
			return;
		}
		string dev = DevTicket();
		if (dev != null)
		{
			GD.Print("[Entitlements] Steam unavailable — using --dev-ticket for the fetch");
			Fetch(dev);
			return;
		}
		GD.Print("[Entitlements] Steam unavailable and no dev ticket — keeping cached/default owned list");
	}

	// --- Steam ticket ------------------------------------------------------

	void RequestSteamTicket()
	{
		var steam = Engine.GetSingleton("Steam");
		// OneShot disconnects after the first signal, so a repeated request needs a fresh Connect.
		steam.Connect("get_ticket_for_web_api",
			Callable.From((long authTicket, long result, long ticketSize, Godot.Collections.Array buffer) =>
			OnWebApiTicket(result, buffer)),
			(uint)GodotObject.ConnectFlags.OneShot);
		// The identity string must match what the backend expects when it validates the ticket.
		steam.Call("getAuthTicketForWebApi", TicketIdentity);
		GD.Print("[Entitlements] requested Steam web-API auth ticket…");
	}

	void OnWebApiTicket(long result, Godot.Collections.Array buffer)
	{
		if (result != 1) // k_EResultOK
		{
			GD.Print($"[Entitlements] Steam ticket request failed (EResult {result}) — " +
				$"keeping cached/default owned list");
			return;
		}
		var hex = new StringBuilder(buffer.Count * 2);
		// Each buffer element is one byte written as two lowercase hex digits; bytes 10 and 255
		// become "0aff".
		foreach (Variant b in buffer) hex.Append(b.AsInt32().ToString("x2"));
		Fetch(hex.ToString());
	}

	// --- backend fetch -----------------------------------------------------

	/// <summary>GET the entitlements with the ticket in a header, through one
	/// throwaway HTTPRequest. Any step failing leaves the cached owned list
	/// untouched.</summary>
	void Fetch(string ticketHex)
	{
		var request = new HttpRequest { Timeout = 10 };
		AddChild(request);
		// The node frees itself after the callback, on success or failure alike.
		request.RequestCompleted += (result, code, _, body) =>
		{
			OnFetchCompleted((HttpRequest.Result)result, (int)code, body);
			request.QueueFree();
		};

		string url = $"{_backendUrl}/v1/me/entitlements";
		var err = request.Request(url, new[] { "x-steam-auth-ticket: " + ticketHex });
		if (err != Error.Ok)
		{
			GD.Print($"[Entitlements] request to {url} failed to start ({err}) — " +
				"keeping cached/default owned list");
			// Completion never fires when the request fails to start, so the node is freed here
			// instead.
			request.QueueFree();
			return;
		}
		GD.Print($"[Entitlements] fetching {url} …");
	}

	void OnFetchCompleted(HttpRequest.Result result, int code, byte[] body)
	{
		if (result != HttpRequest.Result.Success)
		{
			GD.Print($"[Entitlements] fetch failed (transport {result}) — " +
				$"keeping cached/default owned list ({Join(_source.OwnedSkinIds)})");
			return;
		}
		if (code != 200)
		{
			GD.Print($"[Entitlements] backend answered {code} — " +
				$"keeping cached/default owned list ({Join(_source.OwnedSkinIds)})");
			return;
		}

		// Json.ParseString yields a non-dictionary on malformed input, which the next check
		// rejects.
		var parsed = Json.ParseString(System.Text.Encoding.UTF8.GetString(body));
		if (parsed.VariantType != Variant.Type.Dictionary)
		{
			GD.Print("[Entitlements] backend returned unparseable JSON — keeping cached/default");
			return;
		}
		var root = parsed.AsGodotDictionary();
		// "?" appears only in the log line; nothing else uses steamId.
		string steamId = root.TryGetValue("steamId", out Variant sid) ? sid.AsString() : "?";

		var owned = new List<string>();
		// A missing or non-array "entitlements" still counts as success and replaces the cache
		// with an empty list. Entries without a "sku" are skipped silently.
		if (root.TryGetValue("entitlements", out Variant entitlements) &&
			entitlements.VariantType == Variant.Type.Array)
		{
			foreach (Variant entry in entitlements.AsGodotArray())
			{
				if (entry.VariantType == Variant.Type.Dictionary &&
					entry.AsGodotDictionary().TryGetValue("sku", out Variant sku))
					owned.Add(sku.AsString());
			}
		}

		_source.Update(owned);
		// Update alone does not alert listeners; NotifyChanged is what pushes the new list to
		// them.
		EntitlementService.NotifyChanged();
		GD.Print($"[Entitlements] fetch OK — steamId {steamId}, owned: {Join(_source.OwnedSkinIds)}");
	}

	// --- helpers -----------------------------------------------------------

	static bool HasFlag(string flag) => System.Array.IndexOf(OS.GetCmdlineUserArgs(), flag) >= 0;

	static string ArgValue(string flag)
	{
		var args = OS.GetCmdlineUserArgs();
		int i = System.Array.IndexOf(args, flag);
		// A flag given last, with no value after it, yields null.
		return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
	}

	static string EnvOrNull(string name)
	{
		string value = OS.GetEnvironment(name);
		// An empty variable counts as unset, so the ?? chain falls through to the next option.
		return string.IsNullOrEmpty(value) ? null : value;
	}

	/// Bare <c>--dev-ticket</c> (a placeholder hex) just wires the fetch path.
	static string DevTicket()
	{
		var args = OS.GetCmdlineUserArgs();
		int i = System.Array.IndexOf(args, "--dev-ticket");
		if (i >= 0)
		{
			// A missing value, or a next argument that is itself a flag, falls back to the fixed
			// placeholder ticket.
			if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) return "deadbeefdeadbeef";
			return args[i + 1];
		}
		return EnvOrNull("SWORD_DEV_TICKET");
	}

	static string Join(System.Collections.Generic.IEnumerable<string> skus) => string.Join(", ", skus);
}
