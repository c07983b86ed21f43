namespace Nit.OpenConnector3
{
    /// <summary>
    /// Algoritmo della password OPEN del gateway.
    /// </summary>
    public static class Crypt
    {
        // ---------------------------------------------------------------
        #region Methods

        /// <summary>
        /// Calcola la risposta alla richiesta di password del gateway.
        /// </summary>
        /// <param name="password">password OPEN del gateway.</param>
        /// <param name="nonce">cifre inviate dal gateway.</param>
        /// <returns>valore a 32 bit da inviare al gateway.</returns>
        public static uint ApplicaAlgoritmo(long password, string nonce)
        {
            uint v = 0;
            bool started = false;

            foreach (char c in nonce)
            {
                // Il valore parte dalla password alla prima cifra diversa da '0'
                if (!started && c != '0')
                {
                    v = (uint)password;
                    started = true;
                }

                switch (c)
                {
                    case '1':
                        v = ((v & 0xFFFFFF80) >> 7) + (v << 25);
                        break;
                    case '2':
                        v = ((v & 0xFFFFFFF0) >> 4) + (v << 28);
                        break;
                    case '3':
                        v = ((v & 0xFFFFFFF8) >> 3) + (v << 29);
                        break;
                    case '4':
                        v = (v << 1) + (v >> 31);
                        break;
                    case '5':
                        v = (v << 5) + (v >> 27);
                        break;
                    case '6':
                        v = (v << 12) + (v >> 20);
                        break;
                    case '7':
                        v = (v & 0xFF00) + ((v & 0xFF) << 24) + ((v & 0xFF0000) >> 16) + ((v & 0xFF000000) >> 8);
                        break;
                    case '8':
                        v = ((v & 0xFFFF) << 16) + (v >> 24) + ((v & 0xFF0000) >> 8);
                        break;
                    case '9':
                        v = ~v;
                        break;
                }
            }
            return v;
        }
        #endregion
    }
}
