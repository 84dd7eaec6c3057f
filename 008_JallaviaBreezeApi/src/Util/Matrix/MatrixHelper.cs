namespace Jallavia.Breeze.Api.Util.Matrix
{
    public static class MatrixHelper
    {
        /// <summary>
        /// Cleans up every matrix of the array (null entries and a null array are skipped).
        /// </summary>
        public static void CleanUp(in FloatMatrix[] matrices)
        {
            if (matrices == null) return;
            foreach (var matrix in matrices) matrix?.CleanUp();
        }
    }
}
