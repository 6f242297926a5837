using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using TellaLor.Data;
using TellaLor.Shop.Models;

namespace TellaLor.Shop.Auth;

/// <summary>
/// Account administration: who the users are, what they may do and where,
/// and their passwords.
/// </summary>
public sealed class AccountAdmin
{
    private readonly SqliteConnection _connection;
    private readonly ShopRepository _shop;

    public const string FirstAccountName     = "Owner";
    public const string FirstAccountUsername = "owner";
    public const string FirstAccountPassword = "Counter@2026";

    public AccountAdmin(AppDatabase database, ShopRepository shop)
    {
        _connection = database.Connection;
        _shop      = shop;
    }

    // ------------------------------------------------------------------
    // Reading
    // ------------------------------------------------------------------

    /// <summary>Seniority order: the Super Admin who can fix anything is first.</summary>
    public List<ShopUserDetail> Users()
    {
        // Roles outside the three named ones sort after them, and ties are broken by name.
        using var command = Sql.Command(_connection, """
            SELECT * FROM shop_users
            ORDER BY CASE role
                     WHEN 'SuperAdmin' THEN 0
                     WHEN 'Owner'      THEN 1
                     WHEN 'Cashier'    THEN 2
                     ELSE 3
                 END,
                 name
            """);

        var users = new List<ShopUserDetail>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            users.Add(RowMapper.ToUserDetail(reader));
        }
        reader.Close();

        // The branches each works at, which the staff drawer ticks and SetAccess writes.
        using var branches = Sql.Command(_connection, "SELECT user_id, godown_id FROM user_branches ORDER BY godown_id");
        using var rows = branches.ExecuteReader();
        while (rows.Read())
            users.FirstOrDefault(u => u.Id == Sql.Str(rows, "user_id"))?.Branches.Add(Sql.Str(rows, "godown_id"));

        return users;
    }

    public ShopUserDetail? Find(string id)
    {
        using var command = Sql.Command(_connection, "SELECT * FROM shop_users WHERE id = $id");
        Sql.Bind(command, "$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? RowMapper.ToUserDetail(reader) : null;
    }

    /// <summary>
    /// The access register: every sign-in and every refusal, newest first,
    /// one page at a time with the total.
    /// </summary>
    public LoginHistoryPage LoginHistory(
        int     limit     = 100,
        int     offset    = 0,
        string? username  = null,
        bool    failedOnly = false)
    {
        // Page size is kept to 1..1000 and a negative offset becomes 0, so a bad argument still
        // yields a valid query.
        limit  = Math.Clamp(limit, 1, 1000);
        offset = Math.Max(offset, 0);

        var filters = new List<string>();
        if (!string.IsNullOrEmpty(username))
        {
            filters.Add("username = $username");
        }

        if (failedOnly)
        {
            filters.Add("success = 0");
        }

        // The same WHERE text feeds both the page query and the count, so Total always counts
        // under the same filters as Rows.
        var where = filters.Count > 0 ? "WHERE " + string.Join(" AND ", filters) : "";

        var rows = new List<LoginAttempt>();
        using (var command = Sql.Command(_connection, $"""
            SELECT * FROM login_history
            {where}
            ORDER BY id DESC LIMIT $limit OFFSET $offset
            """))
        {
            // $username is bound only when its filter was added; binding it without the
            // placeholder in the SQL would not match the text.
            if (!string.IsNullOrEmpty(username))
            {
                Sql.Bind(command, "$username", username);
            }

            Sql.Bind(command, "$limit", limit);
            Sql.Bind(command, "$offset", offset);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(RowMapper.ToLoginAttempt(reader));
            }
        }

        // Total ignores limit and offset: with 250 matching rows, a page of 100 at offset 200
        // holds 50 rows and Total is 250.
        using var count = Sql.Command(_connection, $"SELECT COUNT(*) FROM login_history {where}");
        if (!string.IsNullOrEmpty(username))
        {
            Sql.Bind(count, "$username", username);
        }

        return new LoginHistoryPage
        {
            Rows  = rows,
            Total = Convert.ToInt32(count.ExecuteScalar()),
        };
    }

    // ------------------------------------------------------------------
    // Changes
    // ------------------------------------------------------------------

    /// <summary>
    /// Make an account. It must change its password at its first sign-in.
    /// </summary>
    public AccountResult CreateUser(string name, string username, string password, string role, string? email = null)
    {
        // Name and username are trimmed before checks, so "  ravi " is stored as "ravi"; a blank
        // email is stored as null, not as "".
        name     = (name ?? "").Trim();
        username = (username ?? "").Trim();
        email    = string.IsNullOrWhiteSpace(email) ? null : email.Trim();

        if (name.Length == 0)
        {
            return AccountResult.Failed("An account needs a name.");
        }

        if (!IsUsable(username))
        {
            return AccountResult.Failed("A username can only be letters, numbers, dashes and underscores.");
        }

        // Role names are compared exactly, so a different casing is refused.
        if (!Roles.All.Contains(role))
        {
            return AccountResult.Failed($"There is no '{role}' role.");
        }

        var weakness = AuthService.DescribeWeakness(password);
        if (weakness is not null)
        {
            return AccountResult.Failed(weakness);
        }

        // Uniqueness is checked only after the format and password checks, so those messages take
        // precedence.
        if (Exists("username", username, null))
        {
            return AccountResult.Failed($"There is already an account called '{username}'.");
        }

        // Null emails are never checked against each other, so many accounts may have none.
        if (email is not null && Exists("email", email, null))
        {
            return AccountResult.Failed($"'{email}' is already on another account.");
        }

        var user = new ShopUserDetail
        {
            Id                 = NewId(),
            Name               = name,
            Username           = username,
            Email              = email,
            Role               = role,
            Active             = true,
            Last               = "",
            MustChangePassword = true,
        };

        // The literal 1s match Active = true and MustChangePassword = true on the returned object;
        // changing one without the other makes the result disagree with the row.
        using var command = Sql.Command(_connection, """
            INSERT INTO shop_users (id, name, username, email, password, role, active, last, must_change_password)
            VALUES ($id, $name, $username, $email, $password, $role, 1, '', 1)
            """);
        Sql.Bind(command, "$id",       user.Id);
        Sql.Bind(command, "$name",     user.Name);
        Sql.Bind(command, "$username", user.Username);
        Sql.Bind(command, "$email",    user.Email);
        // Only the hash is stored; the plain password goes no further than here.
        Sql.Bind(command, "$password", PasswordHasher.Hash(password));
        Sql.Bind(command, "$role",     user.Role);
        command.ExecuteNonQuery();

        return AccountResult.Ok(user);
    }

    /// <summary>
    /// Set what the account may do and where it may do it. An empty branch
    /// list leaves the account without branch rows.
    /// </summary>
    public AccountResult SetAccess(string id, IEnumerable<string> can, IEnumerable<string> branches)
    {
        ArgumentNullException.ThrowIfNull(can);
        ArgumentNullException.ThrowIfNull(branches);

        var user = Find(id);
        if (user is null)
        {
            return AccountResult.Failed("That account no longer exists.");
        }

        // Unpack(Pack(...)) is what the object gets, so the caller sees the stored form, not its
        // own input.
        var packed = Permissions.Pack(can);

        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "UPDATE shop_users SET permissions = $p, updated_at = datetime('now') WHERE id = $id";
            Sql.Bind(command, "$p", packed);
            Sql.Bind(command, "$id", id);
            command.ExecuteNonQuery();
        }

        user.Can = Permissions.Unpack(packed);

        // Branch access is replaced, not merged: every old row goes before the new ones are
        // written. Nothing here joins the steps in a transaction, so a failure part way can leave
        // the account with fewer branches.
        using (var clear = _connection.CreateCommand())
        {
            clear.CommandText = "DELETE FROM user_branches WHERE user_id = $id";
            Sql.Bind(clear, "$id", id);
            clear.ExecuteNonQuery();
        }

        // Blank entries and repeats are dropped before inserting; INSERT OR IGNORE also tolerates
        // a row already present.
        var granted = branches.Where(b => !string.IsNullOrWhiteSpace(b))
                              .Distinct()
                              .ToList();
        foreach (var godown in granted)
        {
            using var grant = _connection.CreateCommand();
            grant.CommandText = "INSERT OR IGNORE INTO user_branches (user_id, godown_id) VALUES ($id, $g)";
            Sql.Bind(grant, "$id", id);
            Sql.Bind(grant, "$g", godown);
            grant.ExecuteNonQuery();
        }

        user.Branches = granted;
        return AccountResult.Ok(user);
    }

    /// <summary>
    /// Change an account. A null argument means leave that part alone: the
    /// screen usually changes one thing at a time and shouldn't have to
    /// restate the rest.
    /// </summary>
    public AccountResult UpdateUser(
        string  id,
        string? name   = null,
        string? email  = null,
        string? role   = null,
        bool?   active = null)
    {
        var user = Find(id);
        if (user is null)
        {
            return AccountResult.Failed("That account no longer exists.");
        }

        // Every check runs before any column is set, so a refused update changes nothing.
        if (role is not null && !Roles.All.Contains(role))
        {
            return AccountResult.Failed($"There is no '{role}' role.");
        }

        // Only demotion or deactivation of a Super Admin is checked here; other accounts pass
        // straight through.
        if (WouldRemoveTheLastSuperAdmin(user, role, active))
        {
            return AccountResult.Failed(
                "This is the only active Super Admin; create another one first.");
        }

        // An email that is blank but not null clears the stored email, while null leaves it alone.
        var mail = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        if (mail is not null && Exists("email", mail, id))
        {
            return AccountResult.Failed($"'{mail}' is already on another account.");
        }

        var assignments = new List<string>();
        // Parameters are bound as each part is chosen, and the SQL text is set last, so only the
        // chosen columns appear in SET.
        using var command = _connection.CreateCommand();

        if (name is not null)
        {
            assignments.Add("name = $name");
            Sql.Bind(command, "$name", name.Trim());
            user.Name = name.Trim();
        }

        if (email is not null)
        {
            assignments.Add("email = $email");
            Sql.Bind(command, "$email", mail);
            user.Email = mail;
        }

        if (role is not null)
        {
            assignments.Add("role = $role");
            Sql.Bind(command, "$role", role);
            user.Role = role;
        }

        if (active is { } enabled)
        {
            assignments.Add("active = $active");
            Sql.Bind(command, "$active", enabled);
            user.Active = enabled;
        }

        // Nothing to change means no write, so updated_at stays as it was.
        if (assignments.Count == 0)
        {
            return AccountResult.Ok(user);
        }

        assignments.Add("updated_at = datetime('now')");
        command.CommandText = $"UPDATE shop_users SET {string.Join(", ", assignments)} WHERE id = $id";
        Sql.Bind(command, "$id", id);
        command.ExecuteNonQuery();

        return AccountResult.Ok(user);
    }

    /// <summary>
    /// Set a new password as an administrator's act, which is why the
    /// account is required to change it at its next sign-in.
    /// </summary>
    public OperationResult ResetPassword(string id, string newPassword)
    {
        // The account must exist; otherwise the UPDATE would match no row and still look
        // successful.
        if (Find(id) is null)
        {
            return OperationResult.Failed("That account no longer exists.");
        }

        var weakness = AuthService.DescribeWeakness(newPassword);
        if (weakness is not null)
        {
            return OperationResult.Failed(weakness);
        }

        using var command = Sql.Command(_connection,
            "UPDATE shop_users SET password = $password, must_change_password = 1, updated_at = datetime('now') WHERE id = $id");
        Sql.Bind(command, "$password", PasswordHasher.Hash(newPassword));
        Sql.Bind(command, "$id", id);
        command.ExecuteNonQuery();

        return OperationResult.Ok();
    }

    // ------------------------------------------------------------------
    // Data maintenance
    // ------------------------------------------------------------------

    /// <summary>
    /// Load a dataset and return the whole shop picture afterwards. A file
    /// not at the path throws before anything is changed.
    /// </summary>
    public ShopData ImportDataFrom(string path)
    {
        if (!System.IO.File.Exists(path))
        {
            throw new System.IO.FileNotFoundException($"There is no dataset at '{path}' to load.", path);
        }

        _shop.SeedFrom(ShopRepository.ReadDataFile(path));
        return _shop.Bootstrap();
    }

    /// <summary>
    /// Is the Super Admin still the untouched first account: no email, never
    /// signed in, and still on the first-account password?
    /// </summary>
    public bool CounterLoginNotSetUpYet()
    {
        var users = Users();
        if (users.Count == 0)
        {
            return true;
        }

        // Only the first Super Admin in Users order is checked; with several, the others are
        // ignored.
        var owner = users.FirstOrDefault(u => u.Role == "SuperAdmin");
        return owner is not null
            && string.IsNullOrWhiteSpace(owner.Email)
            && string.IsNullOrEmpty(owner.LastLoginAt)
            && PasswordHasher.Verify(FirstAccountPassword, ReadPassword(owner.Id));
    }

    private string ReadPassword(string userId)
    {
        using var command = Sql.Command(_connection, "SELECT password FROM shop_users WHERE id = $id");
        Sql.Bind(command, "$id", userId);
        // A missing row or a null password gives "", which the check then compares against.
        return command.ExecuteScalar() as string ?? "";
    }

    /// <summary>
    /// Make the first account, a Super Admin, but only if there is no account at all.
    /// </summary>
    public ShopUserDetail? EnsureFirstAccount(string name, string username, string password, string? email = null)
    {
        // Any existing account, active or not, stops this, so it never adds a second Super Admin.
        if (Sql.Count(_connection, "shop_users") > 0)
        {
            return null;
        }

        // Going through CreateUser applies the same rules, so a weak password or bad username
        // throws here rather than leaving a half-made owner.
        var made = CreateUser(name, username, password, "SuperAdmin", email);
        return made.Succeeded
            ? made.User
            : throw new InvalidOperationException($"The first account could not be made: {made.Message}");
    }

    /// <summary>
    /// Bring the Super Admin in line with the server account it signed in
    /// with: its email and password, active, with no forced password change.
    /// Without a Super Admin, one is made under the first-account name.
    /// </summary>
    public ShopUserDetail? SyncOwnerFromValvidor(string email, string password)
    {
        var address = email.Trim();
        var owner   = Users().FirstOrDefault(u => u.Role == "SuperAdmin");

        if (owner is null)
        {
            // Unlike CreateUser, this sets must_change_password to 0, because the password comes
            // from the server account.
            using var create = Sql.Command(_connection,
                "INSERT INTO shop_users (id, name, username, email, password, role, active, last, must_change_password) VALUES ($id, $name, $username, $email, $password, $role, 1, '', 0)");
            var id = NewId();
            Sql.Bind(create, "$id", id);
            Sql.Bind(create, "$name", FirstAccountName);
            Sql.Bind(create, "$username", FirstAccountUsername);
            Sql.Bind(create, "$email", address);
            Sql.Bind(create, "$password", PasswordHasher.Hash(password));
            Sql.Bind(create, "$role", "SuperAdmin");
            create.ExecuteNonQuery();
            return Find(id);
        }
        else
        {
            // The account is also reactivated; the username and name are left as they were.
            using var update = Sql.Command(_connection,
                "UPDATE shop_users SET email = $email, password = $password, must_change_password = 0, active = 1, updated_at = datetime('now') WHERE id = $id");
            Sql.Bind(update, "$email", address);
            Sql.Bind(update, "$password", PasswordHasher.Hash(password));
            Sql.Bind(update, "$id", owner.Id);
            update.ExecuteNonQuery();
            return Find(owner.Id);
        }
    }

    /// <summary>
    /// Make or update the local copy of a server account that is not the
    /// Super Admin, as a Cashier, with the name and password the server gave,
    /// and the access and branch the server grants it.
    /// </summary>
    public ShopUserDetail? SyncMemberFromValvidor(
        string email, string password, string? name,
        IEnumerable<string> serverPermissions, string? branchId)
    {
        ArgumentNullException.ThrowIfNull(serverPermissions);

        // The address is lowercased for storage, and the lookup also ignores case, so differently
        // cased server emails map to one account.
        var address = email.Trim().ToLowerInvariant();
        const string role  = "Cashier";
        var          label = string.IsNullOrWhiteSpace(name)
                             ? address.Split('@')[0]
                             : name.Trim();
        // A Super Admin with the same email is never matched, so a Cashier copy is made for it
        // separately.
        var existing = Users().FirstOrDefault(u =>
            u.Role != "SuperAdmin"
            && string.Equals(u.Email, address, StringComparison.OrdinalIgnoreCase));
        string id;

        if (existing is null)
        {
            id = NewId();
            using var command = Sql.Command(_connection, """
                INSERT INTO shop_users (id, name, username, email, password, role, active, last, must_change_password)
                VALUES ($id, $name, $username, $email, $password, $role, 1, '', 0)
                """);
            Sql.Bind(command, "$id", id);
            Sql.Bind(command, "$name", label);
            Sql.Bind(command, "$username", FreeUsername(address));
            Sql.Bind(command, "$email",    address);
            Sql.Bind(command, "$password", PasswordHasher.Hash(password));
            Sql.Bind(command, "$role",     role);
            command.ExecuteNonQuery();
        }
        else
        {
            id = existing.Id;
            using var command = Sql.Command(_connection, """
                UPDATE shop_users
                SET name = $name, password = $password, role = $role,
                    active = 1, must_change_password = 0, updated_at = datetime('now')
                WHERE id = $id
                """);
            Sql.Bind(command, "$name",     label);
            Sql.Bind(command, "$password", PasswordHasher.Hash(password));
            Sql.Bind(command, "$role",     role);
            Sql.Bind(command, "$id", id);
            command.ExecuteNonQuery();
        }

        // Server permissions replace the local ones, and a missing branchId removes every branch.
        var can = Permissions.FromServer(serverPermissions);
        IEnumerable<string> branches = string.IsNullOrWhiteSpace(branchId) ? [] : [branchId.Trim()];
        SetAccess(id, can, branches);

        // Read the row back rather than echoing the flow: the caller needs
        // what is stored, and the screen should show exactly that.
        return Find(id);
    }

    /// <summary>
    /// A username this device can keep, made from the part of the address
    /// before the @: letters, numbers, dashes and underscores only, at most
    /// 40 characters, numbered until it is free.
    /// </summary>
    private string FreeUsername(string address)
    {
        // Disallowed characters are dropped, not replaced: "ravi.k" becomes "ravik".
        var handle = new string(address.Split('@')[0]
            .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')
            .ToArray());
        if (handle.Length == 0)
        {
            handle = "staff";
        }

        // Cut to 40 so that a numeric suffix still fits within the 50-character username limit.
        if (handle.Length > 40)
        {
            handle = handle[..40];
        }

        var candidate = handle;
        var n         = 2;
        // Tries handle, then handle2, handle3, and so on until one is unused.
        while (Exists("username", candidate, null))
        {
            candidate = $"{handle}{n}";
            n++;
        }

        return candidate;
    }

    /// <summary>
    /// Add the given staff, each with the starting password, keeping their
    /// own ids. A username already taken is skipped.
    /// </summary>
    public List<ShopUserDetail> SeedStaff(IEnumerable<ShopUser> staff, string startingPassword)
    {
        var seeded = new List<ShopUserDetail>();
        foreach (var member in staff)
        {
            // Skipped members are not reported; only the accounts actually made come back.
            if (Exists("username", member.Username, null))
            {
                continue;
            }

            var made = CreateUser(
                member.Name, member.Username, startingPassword, member.Role, member.Email);
            // A member CreateUser refuses, such as one with an unknown role or a duplicate email,
            // is silently left out.
            if (!made.Succeeded || made.User is null)
            {
                continue;
            }

            // CreateUser mints its own identifier; what the records reference is the catalogue's.
            using (var keep = Sql.Command(_connection,
                "UPDATE shop_users SET id = $id, last = $last, active = $active WHERE id = $made"))
            {
                Sql.Bind(keep, "$id",     member.Id);
                Sql.Bind(keep, "$last",   member.Last);
                Sql.Bind(keep, "$active", member.Active);
                Sql.Bind(keep, "$made",   made.User.Id);
                keep.ExecuteNonQuery();

                made.User.Id     = member.Id;
                made.User.Last   = member.Last;
                made.User.Active = member.Active;
                seeded.Add(made.User);
            }
        }

        return seeded;
    }

    // ------------------------------------------------------------------
    // What every account change shares
    // ------------------------------------------------------------------

    /// <summary>
    /// Is the value already in the column on an account other than
    /// <paramref name="exceptId"/>?
    /// </summary>
    private bool Exists(string column, string value, string? exceptId = null)
    {
        // The column name goes into the SQL text directly, so callers must pass only fixed column
        // names; the value is bound.
        using var command = Sql.Command(_connection,
            $"SELECT 1 FROM shop_users WHERE {column} = $value AND ($except IS NULL OR id != $except) LIMIT 1");
        Sql.Bind(command, "$value", value);
        Sql.Bind(command, "$except", exceptId);
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Would demoting or disabling this account leave no active Super Admin?
    /// </summary>
    private bool WouldRemoveTheLastSuperAdmin(ShopUserDetail user, string? role, bool? active)
    {
        if (user.Role != "SuperAdmin")
        {
            return false;
        }

        var demoted  = role is not null && role != "SuperAdmin";
        // Only an explicit false counts; null means the active state is unchanged.
        var disabled = active is false;
        if (!demoted && !disabled)
        {
            return false;
        }

        // Only other active Super Admins count, since this account is the one being changed.
        using var command = Sql.Command(_connection,
            "SELECT 1 FROM shop_users WHERE role = 'SuperAdmin' AND active = 1 AND id != $id LIMIT 1");
        Sql.Bind(command, "$id", user.Id);
        return command.ExecuteScalar() is null;
    }

    private static bool IsUsable(string username) =>
        username.Length is > 0 and <= 50
        && username.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>
    /// "U" plus 9 characters from 36, drawn from a cryptographic generator. Uniqueness is not
    /// checked; it rests on the size of that space.
    /// </summary>
    private static string NewId() =>
        "U" + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 9);
}

/// <summary>Result of an account change.</summary>
public sealed class AccountResult
{
    public bool Succeeded { get; private init; }
    public string Message { get; private init; } = "";
    public ShopUserDetail? User { get; private init; }

    internal static AccountResult Ok(ShopUserDetail user) => new() { Succeeded = true, User = user };
    internal static AccountResult Failed(string message) => new() { Message = message };
}
