// Stands in for the LED screen vendor SDK (SDKLibrary): the D16 screen is a device we lack. A screen
// holds programs, a program holds areas, an area holds image items; Device.SendScreen stores the
// screen as the XML these classes write.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SDKLibrary
{
    public class ScreenParam
    {
        public bool isNewScreen;
    }

    public class HdScreen
    {
        internal ScreenParam param;
        public List<HdProgram> Programs = new List<HdProgram>();

        public HdScreen(ScreenParam param)
        {
            this.param = param;
        }

        internal XElement ToXml()
        {
            return new XElement("screen", Programs.Select(p => p.ToXml()));
        }
    }

    public enum ProgramType
    {
        kNormalProgram
    }

    public class ProgramParam
    {
        public ProgramType type;
        public string guid;
    }

    public class HdProgram
    {
        internal ProgramParam param;
        List<HdArea> areas = new List<HdArea>();

        public HdProgram(ProgramParam param)
        {
            this.param = param;
        }

        public HdArea AddArea(AreaParam param)
        {
            var area = new HdArea(param);
            areas.Add(area);
            return area;
        }

        internal XElement ToXml()
        {
            return new XElement("program",
                new XAttribute("guid", param.guid ?? ""),
                new XAttribute("type", param.type),
                areas.Select(a => a.ToXml()));
        }
    }

    public class AreaParam
    {
        public int x;
        public int y;
        public int width;
        public int height;
        public string guid;
    }

    public class HdArea
    {
        AreaParam param;
        List<ImageAreaItemParam> images = new List<ImageAreaItemParam>();

        internal HdArea(AreaParam param)
        {
            this.param = param;
        }

        public void AddImage(ImageAreaItemParam item)
        {
            images.Add(item);
        }

        internal XElement ToXml()
        {
            return new XElement("area",
                new XAttribute("guid", param.guid ?? ""),
                new XAttribute("x", param.x),
                new XAttribute("y", param.y),
                new XAttribute("width", param.width),
                new XAttribute("height", param.height),
                images.Select(i => new XElement("image",
                    new XAttribute("guid", i.guid ?? ""),
                    new XAttribute("file", i.file ?? ""),
                    new XAttribute("inEffect", i.effect.inEffet),
                    new XAttribute("outEffect", i.effect.outEffet),
                    new XAttribute("inSpeed", i.effect.inSpeed),
                    new XAttribute("outSpeed", i.effect.outSpeed),
                    new XAttribute("duration", i.effect.duration))));
        }
    }

    public enum EffectType
    {
        kNoneInEffect,
        kNoneOutEffect
    }

    public class EffectParam
    {
        public EffectType inEffet;
        public EffectType outEffet;
        public int inSpeed;
        public int outSpeed;
        public int duration;
    }

    public class ImageAreaItemParam
    {
        public string guid;
        public string file;
        public EffectParam effect = new EffectParam();
    }
}
