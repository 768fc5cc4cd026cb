/*
 * Names the three ways an update can end: applied, rolled back or refused.
 */
namespace ZaldaRen.Updater;

internal enum UpdateOutcome { Applied, RolledBack, Refused }
