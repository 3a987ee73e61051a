/*
 * Two start modes, run or install, with no behaviour attached here.
 */
namespace ZenreTix.Core;

public enum StartMode { Run, Install }
