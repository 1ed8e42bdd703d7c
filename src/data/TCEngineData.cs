/*
 * Serializable enums for a session's run state and its processing kind; error is pinned to 99.
 */
using System;

namespace DalvoDex.overlay.data
{
    [Serializable]
    public enum RealiveRunStatus { 
        none , start , appstart , running, runend, error = 99
    }

    [Serializable]
    public enum RealiveProcessTypeEnum { realive, history };

}
