/*
 * Gives indexed and enumerable access to factors, with lookup by uid or by name.
 */
using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Api.Entry.Factors;

public interface IFactorList : IEnumerable<Factor>
{
    IList<Factor> List { get; }

    Factor this[int index] { get; }

    int Count { get; }

    void Clear();

    Factor GetByUid(string uid);

    Factor GetByName(string name);
}
