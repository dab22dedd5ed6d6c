/*
 * Event data carrying one RequestEditEvent value: the protected parameterless constructor, usable
 * only by derived types, sets it to Unknown, and the public constructor then overwrites it.
 */
using System;

using Windows = System.Windows;
using Media = System.Windows.Media;

using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;


namespace OblaRo.Windows.Controls
{
    public class RequestEditEventArgs : System.EventArgs
    {
        public RequestEditEventArgs(RequestEditEvent eventRequest) : this()
        {
            Request = eventRequest;
        }

        protected RequestEditEventArgs()
        {
            Request = RequestEditEvent.Unknown;
        }

        public RequestEditEvent Request
        {
            get;
            private set;
        }
    }
}
