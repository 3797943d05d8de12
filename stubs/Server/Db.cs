// Stand-in for the app's REST backend (not available here): its storage, one JSON file per collection in the data folder.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALRONO.Server;

public class Db
{
    readonly object _lock = new();
    readonly Dictionary<string, List<JObject>> _sets = new();
    public string Dir { get; }
    public string FilesDir { get; }
    public string OutboxDir { get; }

    public Db(string dir)
    {
        Dir = Path.GetFullPath(dir);
        FilesDir = Path.Combine(Dir, "archivos") + Path.DirectorySeparatorChar;
        OutboxDir = Path.Combine(Dir, "outbox");
        Directory.CreateDirectory(FilesDir);
        Directory.CreateDirectory(OutboxDir);
    }

    /// <summary>Runs work on the collections under one lock, so a read-modify-write is atomic.</summary>
    public T Tx<T>(Func<T> work) { lock (_lock) return work(); }

    /// <summary>The live list of a collection (call inside Tx when writing).</summary>
    public List<JObject> Set(string name)
    {
        lock (_lock)
        {
            if (_sets.TryGetValue(name, out var set)) return set;
            string file = Path.Combine(Dir, name + ".json");
            set = File.Exists(file)
                ? JsonConvert.DeserializeObject<List<JObject>>(File.ReadAllText(file), Json.Settings) ?? new()
                : new();
            _sets[name] = set;
            return set;
        }
    }

    /// <summary>Writes a collection back to its file.</summary>
    public void Save(string name)
    {
        lock (_lock) File.WriteAllText(Path.Combine(Dir, name + ".json"), JsonConvert.SerializeObject(Set(name), Formatting.Indented));
    }

    /// <summary>Adds a record, giving it the next integer id in idField (never one used before); returns the id.</summary>
    public int Insert(string name, JObject record, string idField)
    {
        lock (_lock)
        {
            var set = Set(name);
            var seq = Set("_ids").FirstOrDefault() ?? new JObject();
            if (!Set("_ids").Contains(seq)) Set("_ids").Add(seq);
            int id = Math.Max(seq.I(name), set.Select(r => r.I(idField)).DefaultIfEmpty(0).Max()) + 1;
            seq[name] = id;
            Save("_ids");
            record[idField] = id;
            set.Add(record);
            Save(name);
            return id;
        }
    }

    /// <summary>Removes the records that match; returns how many went.</summary>
    public int Delete(string name, Func<JObject, bool> match)
    {
        lock (_lock)
        {
            int n = Set(name).RemoveAll(r => match(r));
            if (n > 0) Save(name);
            return n;
        }
    }

    /// <summary>Copies every field of values onto record (case-insensitive names), then saves the collection.</summary>
    public void Update(string name, JObject record, JObject values, params string[] keep)
    {
        lock (_lock)
        {
            foreach (var p in values.Properties())
            {
                if (keep.Any(k => k.Equals(p.Name, StringComparison.OrdinalIgnoreCase))) continue;
                var old = record.Properties().FirstOrDefault(o => o.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                if (old != null) old.Value = p.Value.DeepClone(); else record[p.Name] = p.Value.DeepClone();
            }
            Save(name);
        }
    }

    /// <summary>Writes a mail to the outbox folder instead of sending it.</summary>
    public void Mail(string to, string subject, string body)
    {
        string file = Path.Combine(OutboxDir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..6]}.txt");
        File.WriteAllText(file, $"To: {to}\nSubject: {subject}\n\n{body}\n");
    }
}
