/*
 * Declares the JSON shapes exchanged with the caller through DataContractJsonSerializer, which
 * uses each [DataMember] name as the JSON key. Program parses a command from one input line and
 * prints a scanResult back. enrollmentResult carries a partial or finished enrollment from scanner
 * to Program. The remaining classes pair patient ids with fmd strings.
 */
using System.Runtime.Serialization.Json;
using DPUruNet;
using System.Runtime.Serialization;

namespace BraviFen
{
    [DataContract]
    class command
    {
        [DataMember]
        public string action;

        [DataMember]
        public string fmd;

        [DataMember]
        public string dbName;

        [DataMember]
        public string dbPass;

        [DataMember]
        public string dbUser;

        [DataMember]
        public string dbHost;

        [DataMember]
        public string patient_id;

        [DataMember]
        public int finger;
    }

    [DataContract]
    class patientIdentifier
    {
        [DataMember]
        public string patient_id {
            get;
            set;
        }
        [DataMember]
        public string finger_number{
            get;
            set;
        }
        [DataMember]
        public string fmd{
            get;
            set;
        }
    }

    [DataContract]
    class enrollmentResult
    {
        /// <summary>
        /// scanner passes fmd only on success and fmd_construct only while in progress. Program
        /// stores both, writing an empty string for whichever is null.
        /// </summary>
        public enrollmentResult(enrollmentStatus status, string fmd, string fmd_construct, string message)
        {
            this.status = status;
            this.fmd = fmd;
            this.fmd_construct = fmd_construct;
            this.message = message;
        }
        public enum enrollmentStatus
        {
            success,
            error,
            in_progress
        }
        [DataMember]
        public enrollmentStatus status
        {
            get;
            set;
        }

        [DataMember]
        public string fmd
        {
            get;
            set;
        }

        [DataMember]
        public string fmd_construct
        {
            get;
            set;
        }
        [DataMember]
        public string message 
        {
            get;
            set;
        }

    }

    [DataContract]
    class scanResult
    {
        /// <summary>
        /// Leaves message null, which the serializer writes out as a null value rather than
        /// omitting the key.
        /// </summary>
        public scanResult(bool success, string patient_id)
        {
            this.success = success;
            this.patient_id = patient_id;
            this.message = null;
        }
        public scanResult(bool success, string patient_id, string message)
        {
            this.success = success;
            this.patient_id = patient_id;
            this.message = message;
        }

        [DataMember]
        public bool success;

        [DataMember]
        public string patient_id;

        [DataMember]
        public string message;
    }



    [DataContract]
    class verificationObject
    {
        [DataMember]
        public string patient_id {
            get;
            set;
        }

        [DataMember]
        public string[] fmds {
            get;
            set;
        }
    }

    [DataContract]
    class identificationObject
    {
        [DataMember]
        public string[] patient_ids {
            get;
            set;
        }

        [DataMember]
        public string[] fmds {
            get;
            set;
        }
    }
}
