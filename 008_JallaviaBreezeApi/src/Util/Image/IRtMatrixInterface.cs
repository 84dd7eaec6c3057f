/*
 * Gives a float matrix indexed by row and column, where any cell can be marked as missing
 * alongside its value.
 */
namespace Jallavia.Breeze.Api.Util.Image;

public interface IRtMatrixInterface
{
    int K { get; }

    int N { get; }

    bool IsMissing(int row, int col);

    bool HasMissing { get; }

    void SetValue(int row, int col, float value, bool missing);

    float this[int w, int p] { get; set; }
}
