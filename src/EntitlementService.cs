/*
 * Keeps one lazily chosen entitlement source for skin ownership checks and raises Changed when it
 * is replaced.
 */
using Godot;
using System;
using System.Linq;

namespace Sword
{
	// Orchestrates active entitlement source and exposes Changed event
	public static class EntitlementService {
		private static IEntitlementSource _source;
		/// <summary>
		/// Created on first access: debug builds get DebugEntitlements, other builds
		/// DefaultEntitlements.
		/// </summary>
		public static IEntitlementSource Source => _source ??= OS.IsDebugBuild() ? new DebugEntitlements() : new DefaultEntitlements();
		public static event Action Changed;
		/// <summary>
		/// Replacing the source notifies listeners.
		/// </summary>
		public static void UseSource(IEntitlementSource source) { _source = source; NotifyChanged(); }
		public static void NotifyChanged() => Changed?.Invoke();
		/// <summary>
		/// Reads through Source, so the default source is created if none is set yet.
		/// </summary>
		public static bool Owns(string skinId) => Source.OwnedSkinIds.Contains(skinId);
	}
}
