namespace MelnoLor
{
    // The status of one check, as its badge shows it.
    internal enum St { Checking, Ok, Warn, Fail, Optional }
}
