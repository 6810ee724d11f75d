/*
 * Holds search result rows of type T in a list that the constructor creates and outside code
 * cannot replace. AnzahlGefilterteZeilen is set separately and need not equal Zeilen.Count.
 */
using System.Collections.Generic;

namespace EprdEditDBRepository.Models
{
    public class SuchErgebnisModel<T>
    {
        protected List<T> _zeilen;

        public List<T> Zeilen
        {
            get { return _zeilen;}

            private set { _zeilen = value;}
        }

        public int AnzahlGefilterteZeilen { get; set; }

        public SuchErgebnisModel() 
        {
            _zeilen = new List<T>();
        }
    }
}
