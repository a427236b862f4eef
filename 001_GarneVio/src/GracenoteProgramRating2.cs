/*
 * Carries two settable string properties, body and code, with no behavior.
 */
namespace GarneVio
{
    public class GracenoteProgramRating2
    {
        public string body { get; set; }
        public string code { get; set; }
    }
}
