using System;
using System.ComponentModel;
using GlmSharp;

namespace OBNELIN.Shared.GUI
{
    /// <summary>
    /// A 3D point whose coordinates can be bound one by one. It shows a point through a
    /// transformation: X, Y and Z hold the transformed point, GetInverseTransformed gives back the
    /// original. With LockXyRatio a change of X or Y scales the other by the same factor.
    /// </summary>
    public class BindablePoint : INotifyPropertyChanged
    {
        private double _x;
        private double _y;
        private double _z;
        /// <summary>
        /// With the identity matrix, GetInverseTransformed returns the point itself.
        /// </summary>
        private readonly dmat4 _transformation = dmat4.Identity;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised once for each change of the point
        /// </summary>
        public event Action PointChanged;

        public BindablePoint() { }

        public BindablePoint(double value) : this(value, value, value) { }

        public BindablePoint(double x, double y, double z)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public BindablePoint(BindablePoint source) : this(source._x, source._y, source._z)
        {
            _transformation = source._transformation;
            LockXyRatio = source.LockXyRatio;
        }

        /// <summary>
        /// Stores the transformed point. The transformation is kept for GetInverseTransformed.
        /// </summary>
        public BindablePoint(dvec3 point, dmat4 transformation)
        {
            _transformation = transformation;
            var transformed = (transformation * new dvec4(point, 1)).xyz;
            _x = transformed.x;
            _y = transformed.y;
            _z = transformed.z;
        }

        public bool LockXyRatio { get; set; }

        public double X
        {
            get => _x;
            set
            {
                // Setting the same value raises no events.
                if (_x == value) return;
                double oldX = _x;
                _x = value;
                Raise(nameof(X));
                // With X changed from 2 to 4, a Y of 3 becomes 6. When the old X is 0, no ratio
                // exists and Y stays as it is.
                if (LockXyRatio && oldX != 0)
                {
                    _y *= value / oldX;
                    Raise(nameof(Y));
                }
                // Raised once, after both property notifications.
                PointChanged?.Invoke();
            }
        }

        public double Y
        {
            get => _y;
            set
            {
                if (_y == value) return;
                double oldY = _y;
                _y = value;
                Raise(nameof(Y));
                // With Y changed from 2 to 4, an X of 3 becomes 6. When the old Y is 0, X stays as
                // it is.
                if (LockXyRatio && oldY != 0)
                {
                    _x *= value / oldY;
                    Raise(nameof(X));
                }
                PointChanged?.Invoke();
            }
        }

        public double Z
        {
            get => _z;
            set
            {
                if (_z == value) return;
                _z = value;
                Raise(nameof(Z));
                PointChanged?.Invoke();
            }
        }

        /// <summary>
        /// Sets all three coordinates, without the ratio lock, and raises PointChanged once.
        /// </summary>
        public BindablePoint CopyFrom(double x, double y, double z)
        {
            // No equality check, so all four events are raised even when nothing changes.
            _x = x;
            _y = y;
            _z = z;
            Raise(nameof(X));
            Raise(nameof(Y));
            Raise(nameof(Z));
            PointChanged?.Invoke();
            return this;
        }

        public dvec3 ToDvec3() => new dvec3(_x, _y, _z);

        public dvec2 ToDvec2() => new dvec2(_x, _y);

        /// <summary>
        /// The point before the transformation it was created with
        /// </summary>
        public dvec3 GetInverseTransformed() => (_transformation.Inverse * new dvec4(ToDvec3(), 1)).xyz;

        public override string ToString() => $"{_x}; {_y}; {_z}";

        private void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A point whose coordinates may be unset (null), e.g. a resolution not yet known.
    /// </summary>
    public class NullableBindablePoint : INotifyPropertyChanged
    {
        private double? _x;
        private double? _y;
        private double? _z;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action PointChanged;

        public NullableBindablePoint() { }

        /// <summary>
        /// Z may be left out and then stays unset.
        /// </summary>
        public NullableBindablePoint(double? x, double? y, double? z = null)
        {
            _x = x;
            _y = y;
            _z = z;
        }

        public bool LockXyRatio { get; set; }

        public double? X
        {
            get => _x;
            set
            {
                if (_x == value) return;
                double? oldX = _x;
                _x = value;
                Raise(nameof(X));
                // The ratio is kept only when the old X, the new X and Y all have values and the
                // old X is not 0.
                if (LockXyRatio && oldX.HasValue && oldX != 0 && value.HasValue && _y.HasValue)
                {
                    _y *= value / oldX;
                    Raise(nameof(Y));
                }
                PointChanged?.Invoke();
            }
        }

        public double? Y
        {
            get => _y;
            set
            {
                if (_y == value) return;
                double? oldY = _y;
                _y = value;
                Raise(nameof(Y));
                // The ratio is kept only when the old Y, the new Y and X all have values and the
                // old Y is not 0.
                if (LockXyRatio && oldY.HasValue && oldY != 0 && value.HasValue && _x.HasValue)
                {
                    _x *= value / oldY;
                    Raise(nameof(X));
                }
                PointChanged?.Invoke();
            }
        }

        public double? Z
        {
            get => _z;
            set
            {
                if (_z == value) return;
                _z = value;
                Raise(nameof(Z));
                PointChanged?.Invoke();
            }
        }

        public NullableBindablePoint CopyFrom(double? x, double? y, double? z)
        {
            // No ratio lock and no equality check; all events are raised.
            _x = x;
            _y = y;
            _z = z;
            Raise(nameof(X));
            Raise(nameof(Y));
            Raise(nameof(Z));
            PointChanged?.Invoke();
            return this;
        }

        private void Raise(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
