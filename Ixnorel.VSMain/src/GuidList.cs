/*
 * Holds five GUID strings as constants for places that need compile-time strings, and parses three
 * of them into static Guid fields.
 */
using System;

namespace Ixnorel.VSMain
{
    static class GuidList
	{
        public const string guidVSMainPkgString = "AEC416DA-C9FE-487b-A4DB-87A402D4A0A1";
        public const string guidVSMainCmdSetString = "d2aa526b-b40b-4dc8-a441-b92790f4b39a";
		public const string guidToolWindowPersistanceString = "6d685f1d-b52a-4322-9c85-465d2033f5a6";
		public const string guidVSMainEditorFactoryString = "32274929-3ee3-45ba-aff8-7e98fd1bde1e";
		public const string guidWinformsMenuGroupString = "74d21312-2aee-11d1-8bfb-00a0c90f26f7";

        /// <summary>
        /// Each Guid is built from its own string constant, so both forms carry the same value; a
        /// malformed string would fail during class initialisation.
        /// </summary>
        public static readonly Guid guidWinformsMenuGroup = new Guid(guidWinformsMenuGroupString);
        public static readonly Guid guidVSMainCmdSet = new Guid(guidVSMainCmdSetString);
        public static readonly Guid guidVSMainEditorFactory = new Guid(guidVSMainEditorFactoryString);
	};
}
