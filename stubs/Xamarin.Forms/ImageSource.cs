// Stands in for Xamarin.Forms' image sources (file, stream, resource, URI); they only carry where the image comes from.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    [TypeConverter(typeof(ImageSourceConverter))]
    public abstract class ImageSource : Element
    {
        protected ImageSource()
        {
        }

        public virtual bool IsEmpty => false;

        /// <summary>
        /// In this stub every source finishes with false and cancels nothing. In Xamarin.Forms, a
        /// source that is still loading stops that load.
        /// </summary>
        public virtual Task<bool> Cancel() => Task.FromResult(false);

        public event EventHandler SourceChanged;

        protected void OnSourceChanged() => SourceChanged?.Invoke(this, EventArgs.Empty);

        public static ImageSource FromFile(string file) => new FileImageSource { File = file };

        public static ImageSource FromResource(string resource, Type resolvingType) => FromResource(resource, resolvingType.GetTypeInfo().Assembly);

        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null)
        {
            sourceAssembly = sourceAssembly ?? Assembly.GetCallingAssembly();
            return FromStream(() => sourceAssembly.GetManifestResourceStream(resource));
        }

        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.Run(stream, token) };

        public static ImageSource FromStream(Func<CancellationToken, Task<Stream>> stream) => new StreamImageSource { Stream = stream };

        public static ImageSource FromUri(Uri uri)
        {
            if (!uri.IsAbsoluteUri)
                throw new ArgumentException("uri is relative");
            return new UriImageSource { Uri = uri };
        }

        public static implicit operator ImageSource(string source)
        {
            return Uri.TryCreate(source, UriKind.Absolute, out Uri uri) && uri.Scheme != "file" ? FromUri(uri) : FromFile(source);
        }

        public static implicit operator ImageSource(Uri uri)
        {
            if (uri == null)
                return null;
            if (!uri.IsAbsoluteUri)
                throw new ArgumentException("uri is relative");
            return FromUri(uri);
        }
    }

    [TypeConverter(typeof(FileImageSourceConverter))]
    public sealed class FileImageSource : ImageSource
    {
        public static readonly BindableProperty FileProperty = BindableProperty.Create(nameof(File), typeof(string), typeof(FileImageSource), default(string),
            propertyChanged: (bindable, oldvalue, newvalue) => ((FileImageSource)bindable).OnSourceChanged());

        public override bool IsEmpty => string.IsNullOrEmpty(File);

        public string File
        {
            get { return (string)GetValue(FileProperty); }
            set { SetValue(FileProperty, value); }
        }

        public static implicit operator FileImageSource(string file) => (FileImageSource)FromFile(file);

        public static implicit operator string(FileImageSource file) => file?.File;

        public override string ToString() => "File: " + File;
    }

    public sealed class FileImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (value != null)
                return (FileImageSource)ImageSource.FromFile(value);
            throw new InvalidOperationException($"Cannot convert \"{value}\" into {typeof(FileImageSource)}");
        }
    }

    public class StreamImageSource : ImageSource
    {
        public static readonly BindableProperty StreamProperty = BindableProperty.Create(nameof(Stream), typeof(Func<CancellationToken, Task<Stream>>), typeof(StreamImageSource), default(Func<CancellationToken, Task<Stream>>),
            propertyChanged: (bindable, oldvalue, newvalue) => ((StreamImageSource)bindable).OnSourceChanged());

        public override bool IsEmpty => Stream == null;

        public virtual Func<CancellationToken, Task<Stream>> Stream
        {
            get { return (Func<CancellationToken, Task<Stream>>)GetValue(StreamProperty); }
            set { SetValue(StreamProperty, value); }
        }

        public override string ToString() => "Stream";
    }

    public sealed class UriImageSource : ImageSource
    {
        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(Uri), typeof(UriImageSource), default(Uri),
            propertyChanged: (bindable, oldvalue, newvalue) => ((UriImageSource)bindable).OnSourceChanged(),
            validateValue: (bindable, value) => value == null || ((Uri)value).IsAbsoluteUri);

        public override bool IsEmpty => Uri == null;

        /// <summary>
        /// These two are plain properties in this stub, so they cannot be bound or styled as the
        /// bindable ones in Xamarin.Forms can. Nothing here downloads or caches the image: the
        /// values are only stored.
        /// </summary>
        public TimeSpan CacheValidity { get; set; } = TimeSpan.FromDays(1);
        public bool CachingEnabled { get; set; } = true;

        [TypeConverter(typeof(UriTypeConverter))]
        public Uri Uri
        {
            get { return (Uri)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public override string ToString() => "Uri: " + Uri;
    }

    public class FontImageSource : ImageSource
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(FontImageSource), default(Color));
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(FontImageSource), default(string));
        public static readonly BindableProperty GlyphProperty = BindableProperty.Create(nameof(Glyph), typeof(string), typeof(FontImageSource), default(string));
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(double), typeof(FontImageSource), 30d);

        public override bool IsEmpty => string.IsNullOrEmpty(Glyph);

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public string FontFamily
        {
            get { return (string)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public string Glyph
        {
            get { return (string)GetValue(GlyphProperty); }
            set { SetValue(GlyphProperty, value); }
        }

        [TypeConverter(typeof(FontSizeConverter))]
        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
    }
}
