/*
 * Domain states. Derogation and OutOfScope carry Description texts, and OutOfScope is 9.
 */
using System;
using System.ComponentModel;

namespace JalleRio.Model
{
    public enum DomainStatus
    {
        Active = 1,
        Removed = 2,
        [Description("Exception")]
        Derogation = 3,
        [Description("Out Of Scope")]
        OutOfScope = 9
    }
}
