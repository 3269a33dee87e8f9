/*
 * Models an update-server response as a Catel ModelBase that holds a list of ReleaseSpec entries.
 * The static constructor registers Releases with an empty list as its default and builds a JSON
 * schema. That schema requires a Releases array whose items match ReleaseSpec's own schema.
 * Releases reads and writes through Catel's property store.
 */
using Catel.Data;
using WelleRo.TeltaLix;
using Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace WelleRo.TeltaLix.WebAPIs.UpdateAPI
{
    [Serializable]
    [KnownType(typeof(ReleaseSpec[]))]
    public class WebUpdateObject : ModelBase
    {
        #region Static

        private static readonly ILogger logger;

        #endregion

        #region Properties

        public static readonly PropertyData ReleasesProperty;

        public static JsonSchema WebUpdateObjectSchema { get; }

        #endregion

        #region Initialization

        /// <summary>
        /// Serialization constructor: after the base restores its state, Releases is overwritten
        /// from the "Releases" entry. SerializationInfo.GetValue throws when that entry is absent.
        /// </summary>
        public WebUpdateObject(SerializationInfo info, StreamingContext context):
            base(info, context)
        {
            Releases = (List<ReleaseSpec>)info.GetValue("Releases", typeof(List<ReleaseSpec>));
        }        

        static WebUpdateObject()
        {
            // The registered default is one list instance created here, at type initialization.
            ReleasesProperty = RegisterProperty<List<ReleaseSpec>>(nameof(Releases), typeof(List<ReleaseSpec>), new List<ReleaseSpec>());

            logger = FileLogger.Instance;

            WebUpdateObjectSchema = new JsonSchema()
            {
                Type = JsonSchemaType.Object,
                Properties = new Dictionary<string, JsonSchema>
                {
                    { nameof(Releases), new JsonSchema()
                        {
                            Type = JsonSchemaType.Array,
                            Required = true,
                            Items = new List<JsonSchema>(){ ReleaseSpec.ReleaseSpecSchema }
                        }
                    }
                }
            };
        }

        #endregion

        #region Methods

        public List<ReleaseSpec> Releases
        {
            get { return GetValue<List<ReleaseSpec>>(ReleasesProperty); }
            set { SetValue(ReleasesProperty, value); }
        }
        #endregion
    }
}
