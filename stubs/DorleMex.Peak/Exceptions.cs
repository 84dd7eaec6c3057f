// Stand-in for the DorleMex Peak camera SDK: the exception that IPLExtension (015) throws for a null argument.
namespace DorleMex.Peak.API.Exceptions;

public class ApiInvalidArgumentException(string message) : Exception(message);
