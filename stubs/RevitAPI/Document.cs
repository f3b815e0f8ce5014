// Stand-in for Revit's API: the document, its element table and its transactions.
using System.Reflection;

namespace Autodesk.Revit.DB;

public partial class Document
{
    private readonly SortedDictionary<long, Element> elements = new();
    private readonly Stack<Snapshot> undo = new();
    private long nextId = 1;

    public bool IsFamilyDocument { get; set; }
    public string Title { get; set; } = "Project1";

    internal IEnumerable<Element> All => elements.Values;

    internal T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(nextId++);
        element.Document = this;
        elements[element.Id.Value] = element;
        return element;
    }

    public Element? GetElement(ElementId? id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element? GetElement(Reference reference) => GetElement(reference.ElementId);

    /// <summary>Elements that depend on the given one: hosted on it, or on something hosted on it.</summary>
    internal IEnumerable<Element> Dependents(ElementId id)
    {
        var found = new List<Element>();
        var ids = new HashSet<ElementId> { id };
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var e in elements.Values)
                if (!ids.Contains(e.Id) && (ids.Contains(e.HostId) || ids.Contains(e.OwnerViewId) || e.DependsOn(ids)))
                { ids.Add(e.Id); found.Add(e); grew = true; }
        }
        return found;
    }

    public ICollection<ElementId> Delete(ElementId id) => Delete(new[] { id });
    /// <summary>
    /// This stub deletes whether or not a transaction is open, while Revit throws when the model is
    /// changed outside an open transaction.
    /// </summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        var deleted = new List<ElementId>();
        foreach (var id in ids)
        {
            if (!elements.ContainsKey(id.Value)) continue;
            var gone = new[] { elements[id.Value] }.Concat(Dependents(id)).ToList();
            foreach (var e in gone) { elements.Remove(e.Id.Value); deleted.Add(e.Id); }
        }
        Unjoin(deleted);
        return deleted;
    }

    /// <summary>
    /// The body is empty: Revit updates the elements here to reflect pending changes, while this
    /// stub does nothing.
    /// </summary>
    public void Regenerate() { }

    // Transactions and transaction groups push a snapshot of every element's state;
    // a roll-back writes it back into the same objects, so references held by callers stay valid.
    internal void Push() => undo.Push(new Snapshot(this));
    internal void Pop(bool restore)
    {
        var s = undo.Pop();
        if (restore) s.Restore(this);
    }

    private sealed class Snapshot
    {
        private readonly List<(Element Live, Element Copy)> items;
        private readonly List<(ElementId, ElementId)> joins;
        public Snapshot(Document doc)
        {
            items = doc.elements.Values.Select(e => (e, (Element)State.Copy(e))).ToList();
            joins = doc.joins.ToList();
        }
        public void Restore(Document doc)
        {
            doc.elements.Clear();
            foreach (var (live, copy) in items)
            {
                State.Into(copy, live);
                doc.elements[live.Id.Value] = live;
            }
            doc.joins.Clear();
            doc.joins.AddRange(joins);
        }
    }
}

/// <summary>Copies an element's fields, with its collections copied too.</summary>
internal static class State
{
    private static readonly Dictionary<Type, FieldInfo[]> fields = new();
    private static FieldInfo[] Fields(Type t)
    {
        lock (fields)
        {
            if (fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[t] = list.ToArray();
        }
    }
    private static object? Dup(object? v) => v switch
    {
        System.Collections.ICollection c when v.GetType().IsGenericType => Activator.CreateInstance(v.GetType(), c),
        _ => v,
    };
    public static object Copy(object o)
    {
        var copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(o.GetType());
        foreach (var f in Fields(o.GetType())) f.SetValue(copy, Dup(f.GetValue(o)));
        return copy;
    }
    public static void Into(object from, object to)
    {
        foreach (var f in Fields(from.GetType())) f.SetValue(to, f.GetValue(from));
    }
}

public class Transaction : IDisposable
{
    private readonly Document doc;
    private TransactionStatus status = TransactionStatus.Uninitialized;
    public Transaction(Document document, string name) { doc = document; }
    /// <summary>
    /// Start pushes another snapshot even while a transaction is open, so transactions nest in this
    /// stub. Revit throws when a transaction is started on a document that already has one open.
    /// </summary>
    public TransactionStatus Start() { doc.Push(); return status = TransactionStatus.Started; }
    public TransactionStatus Commit() { if (status == TransactionStatus.Started) { doc.Pop(false); status = TransactionStatus.Committed; } return status; }
    public TransactionStatus RollBack() { if (status == TransactionStatus.Started) { doc.Pop(true); status = TransactionStatus.RolledBack; } return status; }
    public TransactionStatus GetStatus() => status;
    public void Dispose() => RollBack();
}

public class TransactionGroup : IDisposable
{
    private readonly Document doc;
    private TransactionStatus status = TransactionStatus.Uninitialized;
    public TransactionGroup(Document document, string name) { doc = document; }
    public TransactionStatus Start() { doc.Push(); return status = TransactionStatus.Started; }
    public TransactionStatus Assimilate() { if (status == TransactionStatus.Started) { doc.Pop(false); status = TransactionStatus.Committed; } return status; }
    public void Dispose() { if (status == TransactionStatus.Started) { doc.Pop(true); status = TransactionStatus.RolledBack; } }
}
