/*
 * Carries an error flag, error text and untyped JSON data as a single immutable positional record.
 */
using Newtonsoft.Json.Linq;

namespace OBLAVAN.Tempus.Shell;

public record ShellResponse(bool HasError, string Error, JToken Data);
