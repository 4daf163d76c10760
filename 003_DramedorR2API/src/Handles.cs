/*
 * Holds five settable integers, and Reset returns all of them except firma to zero.
 */
namespace Dramedor.R2API
{
    public sealed class Handles
    {
        public int firma { get; set; }

        public int pracT { get; set; }

        public int zatrT { get; set; }

        public int tblKartaPracy { get; set; }

        public int ecpT { get; set; }

        /// <summary>
        /// Callers that also need firma cleared must set it themselves.
        /// </summary>
        public void Reset()
        {
            pracT = 0;
            zatrT = 0;
            tblKartaPracy = 0;
            ecpT = 0;
        }
    }
}
