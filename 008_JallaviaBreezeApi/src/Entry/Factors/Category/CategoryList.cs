/*
 * Keeps a factor holder's category factors in insertion order and exposes them both as
 * CategoryFactor and through the general IFactorList view. Add refuses any factor whose uid the
 * holder already knows and returns null in that case. Lookups by uid and name go through the
 * holder's shared helpers.
 */
namespace Jallavia.Breeze.Api.Entry.Factors.Category;


public class CategoryList(FactorHolder holder) : IFactorList
{
    private readonly IList<CategoryFactor> _categories = [];
    
    /// <summary>
    /// Builds a new list on each call, so changes to the returned list do not reach this one.
    /// </summary>
    IList<Factor> IFactorList.List => new List<Factor>(_categories);

    public IList<CategoryFactor> List => _categories;

    public bool Empty => _categories.Count == 0;

    public CategoryFactor Add(CategoryFactor factor)
    {
        if (holder.FactorExistsByUid(factor.Uid))
        {
            return null;
        }
        _categories.Add(factor);
        return factor;
    }
    
    public void Clear()
    {
        _categories.Clear();
    }

    Factor IFactorList.GetByUid(string uid)
    {
        return GetByUid(uid);
    }

    public CategoryFactor GetFactor(int index)
    {
        return _categories[index];
    }

    public CategoryFactor GetByUid(string uid)
    {
        // The cast assumes the helper returns a category factor or null.
        return (CategoryFactor)FactorHolder.GetFactorByUid(uid, this);
    }

    public Factor GetByName(string factorName)
    {
        return FactorHolder.GetFactorByName(factorName, this);
    }

    IEnumerator<Factor> IEnumerable<Factor>.GetEnumerator()
    {
        return _categories.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<CategoryFactor> GetEnumerator() => _categories.GetEnumerator();

    public Factor this[int index] => GetFactor(index);

    public virtual int IndexOf(Factor factor)
    {
        return _categories.IndexOf((CategoryFactor)factor);
    }

    public int Count => _categories.Count;

    public override string ToString() => _categories.ToString();
}
