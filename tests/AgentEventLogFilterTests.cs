/*
 * Checks EventLogFilter.Holds and Matches on one logon entry. Field names ignore case,
 * comma-separated values act as alternatives, string operators ignore case, and numeric fields
 * such as EventId and LogonType compare as numbers, where Contains does not hold. A policy matches
 * when its event id is listed and some rule set holds, or when it has no rule sets.
 */
using EventLogAgent.Service;
using EventLogAgent.Shared;
using EventLogAgent.Shared.Policies;
using Xunit;

namespace EventLog.Tests;

public class AgentEventLogFilterTests
{
    [Fact]
    public void ConditionOperatorsFollowTheFieldTypeAndValueListsAlternatives()
    {
        var entry = new TELLENOREventLogEntry { LogName = "Security", EventId = 4624 };
        entry.EventData["TargetUserName"] = "Alice.Admin";
        entry.EventData["LogonType"] = "3";
        entry.EventData["IpAddress"] = "10.1.2.3";
        bool Holds(string field, string op, string value) =>
            EventLogFilter.Holds(new AuditCondition { Field = field, Operator = op, Value = value }, entry);

        Assert.True(Holds("targetusername", "Equals", "bob, alice.admin"));
        Assert.False(Holds("TargetUserName", "Equals", "alice"));
        Assert.True(Holds("TargetUserName", "Contains", "E.AD"));
        Assert.True(Holds("TargetUserName", "StartsWith", "x,ALICE"));
        Assert.True(Holds("TargetUserName", "EndsWith", "$,admin"));
        Assert.True(Holds("TargetUserName", "Regex", @"^\w+\.Admin$"));
        Assert.True(Holds("IpAddress", "StartsWith", "10."));
        // WorkstationName is absent from EventData, so even an empty Contains value does not hold.
        Assert.False(Holds("WorkstationName", "Contains", ""));

        Assert.True(Holds("EventId", "Equals", "4625,4624"));
        // NotEquals fails when any alternative equals the value: 3 is in "2,3".
        Assert.False(Holds("LogonType", "NotEquals", "2,3"));
        Assert.True(Holds("LogonType", "NotEquals", "2,10"));
        // Holds because 3 exceeds the alternative 2, although not 5.
        Assert.True(Holds("LogonType", "GreaterThan", "5,2"));
        Assert.False(Holds("LogonType", "LessThan", "3"));
        Assert.False(Holds("LogonType", "Contains", "3"));

        var policy = new AuditPolicy
        {
            EventIds = { 4624 },
            RuleSets =
            {
                new AuditRuleSet { Conditions = { new() { Field = "LogonType", Operator = "Equals", Value = "3" }, new() { Field = "TargetUserName", Operator = "Equals", Value = "bob" } } },
                new AuditRuleSet { Conditions = { new() { Field = "LogonType", Operator = "Equals", Value = "3" }, new() { Field = "IpAddress", Operator = "Contains", Value = "1.2" } } }
            }
        };
        Assert.True(EventLogFilter.Matches(policy, entry));
        policy.RuleSets.RemoveAt(1);
        Assert.False(EventLogFilter.Matches(policy, entry));
        Assert.True(EventLogFilter.Matches(new AuditPolicy { EventIds = { 4625 } }, new TELLENOREventLogEntry { EventId = 4625 }));
        Assert.False(EventLogFilter.Matches(new AuditPolicy { EventIds = { 4625 } }, entry));
    }
}
