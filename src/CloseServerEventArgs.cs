/*
 * Event data for CloseServerEventHandler. It wraps the Bridge whose channel closed, which is set
 * once in the constructor and exposed read-only.
 */
using System;

namespace Nit.OpenConnector3
{
    public class CloseServerEventArgs : EventArgs
    {
        // ---------------------------------------------------------------
        #region Members
        Bridge bridge;
        #endregion

        // ---------------------------------------------------------------
        #region Properties

        /// <summary>
        /// Get: il Bridge che si è chiuso.
        /// </summary>
        public Bridge Bridge
        {
            get { return bridge; }
        }
        #endregion

        // ---------------------------------------------------------------
        #region Construction
        public CloseServerEventArgs(Bridge bridge)
        {
            // Stored as given: a null bridge is not rejected here.
            this.bridge = bridge;
        }
        #endregion
    }
}
