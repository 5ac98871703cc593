/*
 * Serves the agent-facing HTTP API: agents register by machine name, send heartbeats, and poll for
 * configuration, all through one database context. Registration finds or creates the client, picks
 * its group with a fallback to a "Default" group, and returns a fresh API key together with the
 * server instance id. Heartbeat and config polls must present the client id and that key; an
 * unmatched pair gets 401. A config poll compares the agent's group and per-component hashes with
 * the stored group payloads, returns only the components that differ, and records each delivery in
 * an audit log.
 */
using EventLogAgent.Shared;
using EventLogCentral.Web.Data;
using EventLogCentral.Web.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace EventLogCentral.Web.Controllers;

/// <summary>
/// With ApiController, a body that fails model binding is answered with 400 before any action code
/// runs.
/// </summary>
[ApiController]
[Route("api/client")]
public class ClientController : ControllerBase
{
    /// <summary>
    /// Scoped per request; every action reads and saves only through this context.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ILogger<ClientController> _logger;

    public ClientController(AppDbContext db, ILogger<ClientController> logger)
    {
        _db = db;
        _logger = logger;
    }

    [HttpPost("register")]
    public async Task<IActionResult> Register([FromBody] ApiRegisterRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.MachineName))
            return BadRequest("MachineName required");

        // FirstAsync throws when the ServerState table has no row, so registration fails until
        // that row exists.
        var serverState = await _db.ServerState.FirstAsync();

        // " Ops " becomes "Ops"; a null or blank result means no group was requested.
        var requestedGroup = request.GroupName?.Trim();

        _logger.LogInformation(
            "Registration request from {MachineName} ({IP}) RequestedGroup={Group}",
            request.MachineName,
            request.IP,
            requestedGroup ?? "None");

        // -----------------------------------
        // Ensure Default group exists
        // -----------------------------------
        var defaultGroup = await _db.Groups
            .FirstOrDefaultAsync(g => g.Name == "Default");

        // The Default group is saved in its own SaveChanges before the client lookup, so it
        // persists even if the later steps fail.
        if (defaultGroup == null)
        {
            defaultGroup = new Group
            {
                Id = Guid.NewGuid(),
                Name = "Default",
                Description = "Default client group"
            };

            _db.Groups.Add(defaultGroup);
            await _db.SaveChangesAsync();

            _logger.LogInformation("Created Default group");
        }

        // -----------------------------------
        // Check existing client
        // -----------------------------------
        var existingClient = await _db.Clients
            .FirstOrDefaultAsync(c => c.MachineName == request.MachineName);

        // Clients are matched by MachineName alone, so the IP and group in the request overwrite
        // whatever is stored for that name.
        if (existingClient != null)
        {
            var updated = false;

            // IP update
            if (!string.Equals(existingClient.IP, request.IP, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    "Updating IP for {MachineName} from {OldIP} to {NewIP}",
                    existingClient.MachineName,
                    existingClient.IP,
                    request.IP);

                existingClient.IP = request.IP;
                updated = true;
            }

            // -----------------------------------
            // GROUP HANDLING
            // -----------------------------------
            if (!string.IsNullOrWhiteSpace(requestedGroup))
            {
                // Unlike the new-client path, an unknown group name leaves the client in its
                // current group instead of moving it to Default.
                var group = await _db.Groups
                    .FirstOrDefaultAsync(g => g.Name == requestedGroup);

                if (group != null)
                {
                    if (existingClient.GroupId != group.Id)
                    {
                        _logger.LogInformation(
                            "Updating group for {MachineName} from {OldGroup} to {NewGroup}",
                            existingClient.MachineName,
                            existingClient.GroupId,
                            group.Id);

                        existingClient.GroupId = group.Id;
                        updated = true;
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Requested group '{Group}' not found. Keeping existing group.",
                        requestedGroup);
                }
            }
            else if (existingClient.GroupId == Guid.Empty)
            {
                // safety: ensure never orphaned
                _logger.LogInformation("Client had no group assigned. Assigning to Default.");
                // Reached only when no group was requested and the stored GroupId is Guid.Empty.
                existingClient.GroupId = defaultGroup.Id;
                updated = true;
            }

            existingClient.LastSeen = DateTime.UtcNow;

            // A registration proves no identity, so the key held so far is never handed out: each
            // registration issues a new one, and the old key is refused from now on.
            existingClient.ApiKey = Guid.NewGuid().ToString("N");
            updated = true;

            // The key rotation above always sets updated, so this save runs on every
            // re-registration and also persists LastSeen.
            if (updated)
            {
                await _db.SaveChangesAsync();
            }

            return Ok(new ClientRegistrationResponse
            {
                ClientId = existingClient.Id,
                ApiKey = existingClient.ApiKey,
                GroupId = existingClient.GroupId,
                ServerInstanceId = serverState.InstanceId
            });
        }

        // -----------------------------------
        // NEW CLIENT
        // -----------------------------------

        Group finalGroup = defaultGroup;

        // For a new client, a missing or unknown group name falls back to Default.
        if (!string.IsNullOrWhiteSpace(requestedGroup))
        {
            var group = await _db.Groups
                .FirstOrDefaultAsync(g => g.Name == requestedGroup);

            if (group != null)
            {
                finalGroup = group;
            }
            else
            {
                _logger.LogWarning(
                    "Requested group '{Group}' not found. Assigning to Default.",
                    requestedGroup);
            }
        }

        // ToString("N") gives 32 hex digits with no hyphens. Id and key are generated here rather
        // than by the database.
        var client = new Client
        {
            Id = Guid.NewGuid(),
            MachineName = request.MachineName,
            IP = request.IP,
            GroupId = finalGroup.Id,
            RegisteredAt = DateTime.UtcNow,
            LastSeen = DateTime.UtcNow,
            ApiKey = Guid.NewGuid().ToString("N")
        };

        _db.Clients.Add(client);
        await _db.SaveChangesAsync();

        _logger.LogInformation(
            "New client registered: {MachineName} assigned to group {Group}",
            client.MachineName,
            finalGroup.Name);

        return Ok(new ClientRegistrationResponse
        {
            ClientId = client.Id,
            ApiKey = client.ApiKey,
            GroupId = client.GroupId,
            ServerInstanceId = serverState.InstanceId
        });
    }

    [HttpPost("heartbeat")]
    public async Task<IActionResult> Heartbeat([FromBody] HeartbeatRequest request)
    {
        // Both id and key must match, so an unknown id and a wrong key both end in the same 401.
        var client = await _db.Clients
            .FirstOrDefaultAsync(c =>
                c.Id == request.ClientId &&
                c.ApiKey == request.ApiKey);

        if (client == null)
        {
            _logger.LogWarning("Heartbeat failed: Invalid client {ClientId}", request.ClientId);
            return Unauthorized();
        }

        // Update LastSeen only occasionally to reduce DB load
        if (client.LastSeen < DateTime.UtcNow.AddMinutes(-2))
        {
            client.LastSeen = DateTime.UtcNow;
            await _db.SaveChangesAsync();
        }

        _logger.LogDebug("Heartbeat received from {MachineName}", client.MachineName);

        return Ok();
    }

    [HttpPost("config")]
    public async Task<IActionResult> GetConfig([FromBody] ConfigPollRequest request)
    {
        // Guards a body that deserialized to null.
        if (request is null)
        {
            return BadRequest();
        }

        var client = await _db.Clients
            .FirstOrDefaultAsync(c => c.Id == request.ClientId && c.ApiKey == request.ApiKey);

        if (client is null)
        {
            _logger.LogWarning("Config poll failed: Unauthorized client {ClientId}", request.ClientId);
            return Unauthorized();
        }

        var serverInstanceId = await _db.ServerState
            .AsNoTracking()
            .Select(s => s.InstanceId)
            .FirstAsync();

        // A missing map counts as no hashes, so every component of the group is sent.
        request.Hashes ??= new(StringComparer.OrdinalIgnoreCase);

        // The agent's GroupId is compared with the stored one; when they differ, every payload of
        // the stored group is sent whatever its hash.
        var groupChanged = request.GroupId != client.GroupId;

        _logger.LogDebug(
            "Config poll from {MachineName} | AgentGroup={AgentGroup} | DBGroup={DbGroup} | GroupChanged={GroupChanged}",
            client.MachineName,
            request.GroupId,
            client.GroupId,
            groupChanged);

        // Keys ignore case, so two payloads whose names differ only in case leave just the later
        // one.
        var updates = new Dictionary<string, ComponentUpdate>(StringComparer.OrdinalIgnoreCase);

        var payloads = await _db.GroupConfigPayloads
            .AsNoTracking()
            .Where(p => p.GroupId == client.GroupId)
            .ToListAsync();

        foreach (var payload in payloads)
        {
            // A component the agent does not report gives a null clientHash, so it counts as
            // changed unless the stored hash is null too.
            request.Hashes.TryGetValue(payload.Component, out var clientHash);

            var hashChanged =
                !string.Equals(payload.PayloadHash, clientHash, StringComparison.OrdinalIgnoreCase);

            _logger.LogDebug(
                "Component check: {Component} | ServerHash={ServerHash} | ClientHash={ClientHash} | GroupChanged={GroupChanged}",
                payload.Component,
                payload.PayloadHash,
                clientHash,
                groupChanged);

            if (groupChanged || hashChanged)
            {
                _logger.LogInformation(
                    "→ Sending UPDATE for {Component} (GroupChanged={GroupChanged}, HashChanged={HashChanged})",
                    payload.Component,
                    groupChanged,
                    hashChanged);

                // A stored payload that is not valid JSON throws here and fails the whole poll.
                // Clone copies the root element so it stays usable after the document is disposed
                // at the end of this block.
                using var document = System.Text.Json.JsonDocument.Parse(payload.JsonPayload);
                updates[payload.Component] = new ComponentUpdate
                {
                    Version = payload.Version,
                    Hash = payload.PayloadHash,
                    Payload = document.RootElement.Clone()
                };
            }
        }

        // 204 carries no body; no audit entry is written and LastPolicyUpdateUtc stays unchanged.
        if (updates.Count == 0)
        {
            _logger.LogDebug("No config changes for {MachineName}", client.MachineName);
            return NoContent();
        }

        _logger.LogInformation(
            "Sending {Count} updated components to {MachineName}",
            updates.Count,
            client.MachineName);

        // What was delivered goes to the audit log, saved together with LastPolicyUpdateUtc.
        _db.GroupAuditLogs.Add(new GroupAuditLog
        {
            ClientId = client.Id,
            GroupId = client.GroupId,
            Message = $"Sent to {client.MachineName}: " + string.Join(", ", updates.Select(u => $"{u.Key} v{u.Value.Version}"))
        });
        // The audit message reads like "Sent to PC1: Filters v3, Channels v1". The timestamp marks
        // when updates were sent, not when the agent applied them.
        client.LastPolicyUpdateUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // The stored GroupId is returned; an agent that sends it on its next poll makes
        // groupChanged false, so later polls send only components whose hashes differ.
        return Ok(new ApiConfigResponse
        {
            ServerInstanceId = serverInstanceId,
            GroupId = client.GroupId,
            Updates = updates
        });
    }
}
