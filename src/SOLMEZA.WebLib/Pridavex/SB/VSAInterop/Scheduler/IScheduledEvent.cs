/*
 * Contract for a schedulable event that is assigned by agent GUID or through
 * AssignToAgentsInMachChecks, carries a system-run flag, session, admin and Variable list, and is
 * persisted by SaveSchedule.
 */
using System.Collections.Generic;
using Pridavex.SB.VSAInterop.Admin;
using static Pridavex.SB.VSAInterop.AgentProcedure.ScriptPrompt;

namespace Pridavex.SB.VSAInterop.Scheduler
{
    public interface IScheduledEvent
    {
        void AssignToAgent(string agentGuid);

        void AssignToAgentsInMachChecks();

        bool IsRunBySystem { get; set; }

        long SessionId { get; set; }

        AdminInfo Admin { get; set; }

        List<Variable> Variables { get; set; }

        void SaveSchedule();
    }
}
