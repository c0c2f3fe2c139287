/*
 * Encodes tile features as a protobuf vector tile. The constructor builds one layer from
 * SimplifiedFeature items. It indexes each tag key and each value text once in the layer's Keys
 * and Values tables, and stores pairs of those indices on each feature. EncodeGeometry turns each
 * feature's rings into MoveTo, LineTo and ClosePath commands with zigzag-coded deltas, built
 * through Command and ZigZag. The ProtoMember numbers on ProtobufTile, TileLayer, TileFeature and
 * TileValue fix the field numbers that protobuf-net writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using ProtoBuf;

namespace Torvoza.Common.Library.geojson_vt_csharp.FeatureData
{
    /// <summary>
    /// A Mapbox vector tile (vector_tile.proto, version 2) holding one layer, "features", written with protobuf-net.
    /// </summary>
    [ProtoContract]
    public class ProtobufTile
    {
        public const string LAYER_NAME = "features";

        public ProtobufTile()
        {
        }

        /// <summary>
        /// A null list gives one empty layer. A feature whose geometry encodes to nothing is left
        /// out, but its tag keys and values stay in the layer's tables.
        /// </summary>
        public ProtobufTile(Collection<SimplifiedFeature> features, int extent = 4096)
        {
            var layer = new TileLayer { Name = LAYER_NAME, Extent = (uint)extent };
            // Both maps are keyed by exact text, so repeated keys or values share one index; for
            // example, two features tagged name=A both reuse the same key index and value index.
            var keyIndex = new Dictionary<string, uint>();
            var valueIndex = new Dictionary<string, uint>();
            // Ids are taken before the geometry check, so each dropped feature leaves a gap in the
            // id sequence.
            ulong nextId = 1;

            foreach (var feature in features ?? new Collection<SimplifiedFeature>())
            {
                var tileFeature = new TileFeature { Type = (uint)feature.Type, Id = nextId++ };
                if (feature.Tags != null)
                {
                    foreach (var tag in feature.Tags)
                    {
                        // A null value is skipped, so the feature simply lacks that key.
                        if (tag.Value == null)
                            continue;
                        // Every value is written as a string in invariant culture: 1.5 becomes
                        // "1.5" whatever the phone's culture, and true becomes "True".
                        string text = Convert.ToString(tag.Value, CultureInfo.InvariantCulture);
                        if (!keyIndex.TryGetValue(tag.Key, out uint k))
                        {
                            // A new key takes the next position in Keys, which is the index a
                            // reader resolves it by.
                            k = (uint)layer.Keys.Count;
                            keyIndex.Add(tag.Key, k);
                            layer.Keys.Add(tag.Key);
                        }
                        if (!valueIndex.TryGetValue(text, out uint v))
                        {
                            v = (uint)layer.Values.Count;
                            valueIndex.Add(text, v);
                            layer.Values.Add(new TileValue { StringValue = text });
                        }
                        // Tags hold the key index first and then the value index, as one pair per
                        // tag.
                        tileFeature.Tags.Add(k);
                        tileFeature.Tags.Add(v);
                    }
                }
                EncodeGeometry(feature, tileFeature.Geometry);
                if (tileFeature.Geometry.Count > 0)
                    layer.Features.Add(tileFeature);
            }
            Layers.Add(layer);
        }

        /// <summary>
        /// Field 3 is the layers field of the tile message.
        /// </summary>
        [ProtoMember(3)]
        public List<TileLayer> Layers { get; } = new List<TileLayer>();

        // Commands: MoveTo 1, LineTo 2, ClosePath 7; command integer = (id & 7) | (count << 3); parameters zigzag-encoded deltas
        private static void EncodeGeometry(SimplifiedFeature feature, List<uint> geometry)
        {
            // The cursor carries over between rings, because every delta is relative to the last
            // point written for the feature.
            int cx = 0, cy = 0;
            // Points are written as one MoveTo that spans every point of every ring. For example,
            // (10,20) then (15,20) give Command(1,2) = 17, then 20, 40, then 10, 0.
            if (feature.Type == 1)
            {
                var points = new List<int[]>();
                foreach (var ring in feature.Geometry) points.AddRange(ring);
                if (points.Count == 0) return;
                geometry.Add(Command(1, points.Count));
                foreach (var p in points)
                {
                    geometry.Add(ZigZag(p[0] - cx)); geometry.Add(ZigZag(p[1] - cy));
                    cx = p[0]; cy = p[1];
                }
                return;
            }

            foreach (var ring in feature.Geometry)
            {
                int count = ring.Count;
                // For a polygon, a ring whose last point repeats the first drops that last point;
                // a square given with 5 points is written with 4.
                if (feature.Type == 3 && count > 1 && ring[0][0] == ring[count - 1][0] && ring[0][1] == ring[count - 1][1])
                    count--; // the closing point is given by ClosePath
                // Lines need at least 2 points and polygon rings at least 3; a shorter ring is
                // skipped without moving the cursor.
                if (count < (feature.Type == 3 ? 3 : 2))
                    continue;

                geometry.Add(Command(1, 1));
                geometry.Add(ZigZag(ring[0][0] - cx)); geometry.Add(ZigZag(ring[0][1] - cy));
                cx = ring[0][0]; cy = ring[0][1];
                // One LineTo covers the remaining count - 1 points; for a 4-point ring that is
                // Command(2,3) = 26.
                geometry.Add(Command(2, count - 1));
                for (int i = 1; i < count; i++)
                {
                    geometry.Add(ZigZag(ring[i][0] - cx)); geometry.Add(ZigZag(ring[i][1] - cy));
                    cx = ring[i][0]; cy = ring[i][1];
                }
                if (feature.Type == 3)
                    geometry.Add(Command(7, 1));
            }
        }

        /// <summary>
        /// The id takes the low 3 bits and the count takes the rest, so Command(7,1) = 15.
        /// </summary>
        private static uint Command(int id, int count) => (uint)((id & 7) | (count << 3));

        /// <summary>
        /// Maps signed values to unsigned so that small magnitudes stay small: 0→0, -1→1, 1→2,
        /// -2→3. The shift n &gt;&gt; 31 is arithmetic, giving all ones for a negative n.
        /// </summary>
        private static uint ZigZag(int n) => (uint)((n << 1) ^ (n >> 31));
    }

    [ProtoContract]
    public class TileLayer
    {
        /// <summary>
        /// IsRequired makes protobuf-net write the version even at its default value.
        /// </summary>
        [ProtoMember(15, IsRequired = true)]
        public uint Version { get; set; } = 2;

        [ProtoMember(1, IsRequired = true)]
        public string Name { get; set; }

        [ProtoMember(2)]
        public List<TileFeature> Features { get; } = new List<TileFeature>();

        [ProtoMember(3)]
        public List<string> Keys { get; } = new List<string>();

        [ProtoMember(4)]
        public List<TileValue> Values { get; } = new List<TileValue>();

        /// <summary>
        /// The ProtobufTile constructor sets this from its extent argument, which is 4096 unless
        /// given.
        /// </summary>
        [ProtoMember(5)]
        public uint Extent { get; set; } = 4096;
    }

    [ProtoContract]
    public class TileFeature
    {
        [ProtoMember(1)]
        public ulong Id { get; set; }

        /// <summary>
        /// Packed encoding writes Tags, like Geometry, as one length-delimited run of varints.
        /// </summary>
        [ProtoMember(2, IsPacked = true)]
        public List<uint> Tags { get; } = new List<uint>();

        [ProtoMember(3)]
        public uint Type { get; set; }

        [ProtoMember(4, IsPacked = true)]
        public List<uint> Geometry { get; } = new List<uint>();
    }

    [ProtoContract]
    public class TileValue
    {
        [ProtoMember(1)]
        public string StringValue { get; set; }
    }
}
