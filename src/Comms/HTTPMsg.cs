namespace Janus.Comms
{
    using System;
    using System.Collections.Generic;
    using Janus.Timer;

    /** The HTTP Message object */
    public class HTTPMsg 
    {
        /** The URL */
        public String Url { get; set; }

        /** The HTTP method */
        public String Method { get; set; }

        /** The HTTP header attributes */
        public Dictionary<String,String> Headers { get; set; }

        /** The HTTP data field */
        public String Data { get; set; }

        /** Data http GET method */
        public const String GET = "GET";

        /** Data http POST method */
        public const String POST = "POST";



    }
}
