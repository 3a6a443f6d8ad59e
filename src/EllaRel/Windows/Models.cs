/*
 * Plain data classes for account, computer, organization, display, chat and file-request records,
 * using lowercase property names. A few computed properties turn raw fields into display text and
 * status: Computer decides whether a machine is online from its status and last-seen time and
 * builds its group label, and Organization decides whether another machine can be enrolled. The
 * request and record classes add no logic of their own.
 */
using System;

namespace EllaRel.Windows
{
    public class User
    {
        public string id { get; set; }
        public string email { get; set; }
        public string name { get; set; }
        public string role { get; set; }
    }

    public class Computer
    {
        public string id { get; set; }
        public string name { get; set; }
        public string organization_name { get; set; }
        public string organization_id { get; set; }
        public string group_name { get; set; }
        public string os { get; set; }
        public string status { get; set; }
        public string agent_version { get; set; }
        public string last_seen { get; set; }

        /// <summary>
        /// Requires the "online" status and a parseable last_seen within 45 seconds of now. For
        /// example, a machine seen 30 s ago is online and one seen 50 s ago is not. A null or
        /// malformed timestamp means offline.
        /// </summary>
        public bool Online
        {
            get
            {
                DateTime seen;
                if (status == "online" && DateTime.TryParse(last_seen, out seen))
                {
                    // A timestamp without an offset parses as unspecified and is treated as local
                    // time by ToUniversalTime. A time in the future gives a negative gap and
                    // counts as online.
                    return (DateTime.UtcNow - seen.ToUniversalTime()).TotalSeconds < 45d;
                }
                return false;
            }
        }

        public string Group
        {
            get
            {
                // A missing organization name shows as "Computers", and an empty or "General"
                // group adds nothing. For example, organization "North" with group "Ops" gives
                // "North / Ops", and with group "General" it gives just "North".
                return (organization_name ?? "Computers") + (string.IsNullOrEmpty(group_name) || group_name == "General" ? "" : " / " + group_name);
            }
        }
    }

    public class Dashboard
    {
        public User user { get; set; }
        public Computer[] devices { get; set; }
    }

    public class Organization
    {
        public string id { get; set; }
        public string name { get; set; }
        public string status { get; set; }
        public int device_count { get; set; }
        public int seat_limit { get; set; }

        public bool CanEnroll
        {
            // A seat limit of 0 or below blocks enrollment, as does any status spelled exactly
            // "suspended"; other statuses, including null, are allowed.
            get { return status != "suspended" && device_count < seat_limit; }
        }

        public string DeploymentLabel
        {
            // Shows usage as name · used/limit, for example "North · 3/5".
            get { return name + " · " + device_count + "/" + seat_limit; }
        }
    }

    public class DeploymentDashboard
    {
        public Organization[] organizations { get; set; }
    }

    public class DisplayInfo
    {
        public int id { get; set; }
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString()
        {
            // Displays are numbered from 1 for people: id 0 with 1920 by 1080 gives "Display 1 ·
            // 1920×1080".
            return "Display " + (id + 1) + " · " + width + "×" + height;
        }
    }

    public class ChatMessage
    {
        public long id { get; set; }
        public string text { get; set; }
        public string sender { get; set; }
    }

    public class FileRequest
    {
        public string requestId { get; set; }
        public string operation { get; set; }
        public string path { get; set; }
        public string name { get; set; }
        public string sha256 { get; set; }
        public string transferId { get; set; }
        public string data { get; set; }
        public string[] paths { get; set; }
        public long size { get; set; }
        public long offset { get; set; }
        public int length { get; set; }
    }
}
