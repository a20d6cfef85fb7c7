/*
 * Pairs client devices by a six-digit PIN and keeps the tokens issued to them in a JSON file under
 * the user's application data folder. GeneratePin opens a three-minute window and raises
 * PinGenerated. ConfirmPin, given the matching PIN, mints a random token, stores it and clears the
 * PIN so it works only once. Validate then checks presented tokens against the stored set. One
 * lock guards the state, and each change is written to disk at once.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CyneVex.Agent;

/// <summary>
/// Pairing tramite PIN.
/// Il PIN dura solo 3 minuti; alla conferma viene emesso un token persistente.
/// </summary>
public sealed class SecurityService
{
    private readonly string _path;
    private readonly object _lock = new();
    private Store _store = new();
    private string? _pin;
    private DateTime _pinExpiresUtc;
    private int _pinFailures;
    private const int MaxPinFailures = 5;

    public event Action<string>? PinGenerated;

    public SecurityService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyneVex");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "security.json");
        Load();
    }

    public bool RequirePairing => _store.RequirePairing;
    public int DeviceCount { get { lock (_lock) return _store.Tokens.Count; } }

    public string GeneratePin()
    {
        lock (_lock)
        {
            // The upper bound is exclusive, so values run 0 to 999999, and D6 pads with zeros: 42
            // becomes 000042.
            _pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _pinExpiresUtc = DateTime.UtcNow.AddMinutes(3);
            _pinFailures = 0;
        }
        PinGenerated?.Invoke(_pin!);
        return _pin!;
    }

    /// <summary>Returns a new token if PIN is valid; null otherwise.</summary>
    public string? ConfirmPin(string pin)
    {
        lock (_lock)
        {
            if (_pin == null || DateTime.UtcNow > _pinExpiresUtc) return null;
            // Five wrong guesses void the PIN, so it cannot be found by trying them all; a new PIN
            // must be generated.
            if (!string.Equals(pin?.Trim(), _pin, StringComparison.Ordinal))
            {
                if (++_pinFailures >= MaxPinFailures) _pin = null;
                return null;
            }
            // 32 random bytes encode to 44 Base64 characters ending in one '=', so the trimmed
            // token has 43 characters; swapping '+' and '/' for '-' and '_' makes it URL-safe.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            _store.Tokens.Add(token);
            _pin = null;
            Save();
            return token;
        }
    }

    public bool Validate(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        lock (_lock) return _store.Tokens.Contains(token);
    }

    public void UnpairAll()
    {
        lock (_lock) { _store.Tokens.Clear(); Save(); }
    }

    public void SetRequirePairing(bool value)
    {
        lock (_lock) { _store.RequirePairing = value; Save(); }
    }

    private void Load()
    {
        // A missing, unreadable or malformed file, or a JSON null, leaves the defaults: pairing
        // required and no tokens.
        try
        {
            if (File.Exists(_path))
                _store = JsonSerializer.Deserialize<Store>(File.ReadAllText(_path)) ?? new Store();
        }
        catch { _store = new Store(); }
    }

    private void Save()
    {
        // Write errors are swallowed, so a change stays in memory for this run even if the file is
        // not updated.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(_store)); } catch { /* ignore */ }
    }

    private sealed class Store
    {
        public bool RequirePairing { get; set; } = true;
        public List<string> Tokens { get; set; } = new();
    }
}
