/*
 * Lists the two language values, Ro and En, used for localization.
 */
namespace ReadCI.Core.Localization;
public enum Lang { Ro, En }
