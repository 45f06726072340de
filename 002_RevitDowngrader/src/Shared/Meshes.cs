using System;
using System.Collections.Generic;
using System.IO;

namespace RevitDowngrader.Shared {

    /// <summary>Сырьё тесселяции одного узла (family instance / direct shape): список треугольников.</summary>
    public class MeshData {
        /// <summary>Координаты вершин xyz подряд. Triangles: списки индексов (3 подряд = треугольник).</summary>
        public List<double> Vertices = new List<double>();
        public List<int> Triangles = new List<int>();
        /// <summary>Материал каждого треугольника, по одному значению на треугольник.</summary>
        public List<int> TriMaterials = new List<int>();

        /// <summary>
        /// TriMaterials must hold exactly TriangleCount values, because MeshWriter stores no count
        /// for them and MeshReader reads one per triangle. The division truncates, so an incomplete
        /// trailing triple is not counted.
        /// </summary>
        public int TriangleCount => Triangles.Count / 3;
        public bool IsEmpty => Triangles.Count == 0;
    }

    /// <summary>
    /// Геометрия пишется не в JSON модели, а в отдельный meshes.bin.
    /// Формат: magic "RDGM", версия; данные мешей; в конце таблица смещений и смещение самой таблицы.
    /// Таблица в конце нужна затем, что запись идёт потоково — заранее число мешей неизвестно.
    /// </summary>
    public sealed class MeshWriter : IDisposable {
        private readonly BinaryWriter _w;
        private readonly List<long> _offsets = new List<long>();

        /// <summary>
        /// File layout: int32 magic, int32 version, then the meshes, then an int32 count, one int64
        /// offset per mesh, and the int64 table offset as the last 8 bytes.
        /// </summary>
        public MeshWriter(string path) {
            _w = new BinaryWriter(File.Create(path));
            _w.Write(0x4D474452); // "RDGM"
            _w.Write(1); // версия формата
        }

        /// <summary>Записывает меш и возвращает id для ссылки из JSON (последовательные 0,1,2...).</summary>
        public int Add(MeshData m) {
            // The offset is taken before the mesh is written, and the returned id is its index in
            // the table.
            _offsets.Add(_w.BaseStream.Position);
            _w.Write(m.Vertices.Count / 3);
            foreach (double v in m.Vertices) _w.Write(v);
            _w.Write(m.Triangles.Count / 3);
            foreach (int t in m.Triangles) _w.Write(t);
            // The materials follow the indices and carry no count of their own.
            foreach (int mat in m.TriMaterials) _w.Write(mat);
            return _offsets.Count - 1;
        }

        /// <summary>
        /// Without Dispose the file has no table or trailing offset, and MeshReader cannot open it.
        /// For example, two meshes add a 4 + 16 byte table plus the 8-byte pointer.
        /// </summary>
        public void Dispose() {
            long tableOffset = _w.BaseStream.Position;
            _w.Write(_offsets.Count);
            foreach (long o in _offsets) _w.Write(o);
            _w.Write(tableOffset);
            _w.Dispose();
        }
    }

    /// <summary>Чтение meshes.bin.</summary>
    public sealed class MeshReader : IDisposable {
        private readonly BinaryReader _r;
        private readonly long[] _offsets;

        public MeshReader(string path) {
            _r = new BinaryReader(File.OpenRead(path));
            // A failed read closes the file here, since no caller gets a reader to dispose.
            try {
                if (_r.ReadInt32() != 0x4D474452) // "RDGM"
                    throw new InvalidDataException("meshes.bin: неверный формат");
                _r.ReadInt32(); // версия
                // The last 8 bytes hold the table offset written by MeshWriter.Dispose.
                _r.BaseStream.Seek(-8, SeekOrigin.End);
                long tableOffset = _r.ReadInt64();
                _r.BaseStream.Seek(tableOffset, SeekOrigin.Begin);
                int n = _r.ReadInt32();
                _offsets = new long[n];
                for (int i = 0; i < n; i++) _offsets[i] = _r.ReadInt64();
            }
            catch { _r.Dispose(); throw; }
        }

        public int Count => _offsets.Length;

        /// <summary>null, если индекс вне диапазона.</summary>
        public MeshData Get(int index) {
            if (index < 0 || index >= _offsets.Length) return null;
            // All reads share one stream position, so Get calls must not overlap.
            _r.BaseStream.Seek(_offsets[index], SeekOrigin.Begin);
            var m = new MeshData();
            int nv = _r.ReadInt32();
            m.Vertices.Capacity = nv * 3;
            for (int i = 0; i < nv * 3; i++) m.Vertices.Add(_r.ReadDouble());
            int nt = _r.ReadInt32();
            m.Triangles.Capacity = nt * 3;
            for (int i = 0; i < nt * 3; i++) m.Triangles.Add(_r.ReadInt32());
            for (int i = 0; i < nt; i++) m.TriMaterials.Add(_r.ReadInt32());
            return m;
        }

        public void Dispose() { _r.Dispose(); }
    }
}
