namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/**
 * Interface used by class parameters that are able to produce category mapper
 */

public interface IClassParameterDescriptorInterface
{
    /**
     * Get a category mapper for {@link OutputModule#OutputModule}
     */
    Jallavia.Breeze.Api.Entry.Factors.Category.CategoryFactor GetCategoryFactor(
        Jallavia.Breeze.Api.Entry.Tree.FunctionTree.FunctionTreeNode node);
}
