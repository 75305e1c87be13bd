/*
 * Holds one entry: a heading, an integer rate, an optional reset time and a flag.
 */
using System;
using System.Text.Json;

namespace Watchtower
{
    public sealed class 使用量項目
    {
        public string 見出し;
        public int 率;
        public DateTime? リセット;
        public bool 残要;
    }
}
