<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the phone SDK's XAML code generator: the partial class of a page or the app. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="uri"/>

  <xsl:template name="before-last">
    <xsl:param name="s"/>
    <xsl:if test="contains($s, '.')">
      <xsl:value-of select="substring-before($s, '.')"/>
      <xsl:if test="contains(substring-after($s, '.'), '.')">.</xsl:if>
      <xsl:call-template name="before-last"><xsl:with-param name="s" select="substring-after($s, '.')"/></xsl:call-template>
    </xsl:if>
  </xsl:template>

  <xsl:template name="after-last">
    <xsl:param name="s"/>
    <xsl:choose>
      <xsl:when test="contains($s, '.')"><xsl:call-template name="after-last"><xsl:with-param name="s" select="substring-after($s, '.')"/></xsl:call-template></xsl:when>
      <xsl:otherwise><xsl:value-of select="$s"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template name="type">
    <xsl:choose>
      <xsl:when test="starts-with(namespace-uri(), 'clr-namespace:')">global::<xsl:value-of select="substring-before(concat(substring-after(namespace-uri(), 'clr-namespace:'), ';'), ';')"/>.<xsl:value-of select="local-name()"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="local-name()"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/">
    <xsl:if test="/*/@x:Class">
      <xsl:variable name="named" select="/*//*[@x:Name and not(ancestor::*[local-name() = 'DataTemplate'])]"/>
      <xsl:text>// &lt;auto-generated/&gt; by the phone stand-in's XAML build step&#10;</xsl:text>
      <xsl:text>using System.Windows;&#10;using System.Windows.Controls;&#10;using System.Windows.Documents;&#10;using System.Windows.Media;&#10;using System.Windows.Shapes;&#10;&#10;namespace </xsl:text>
      <xsl:call-template name="before-last"><xsl:with-param name="s" select="/*/@x:Class"/></xsl:call-template>
      <xsl:text>&#10;{&#10;    partial class </xsl:text>
      <xsl:call-template name="after-last"><xsl:with-param name="s" select="/*/@x:Class"/></xsl:call-template>
      <xsl:text>&#10;    {&#10;</xsl:text>
      <xsl:for-each select="$named">
        <xsl:text>        internal </xsl:text><xsl:call-template name="type"/><xsl:value-of select="concat(' ', @x:Name)"/><xsl:text>;&#10;</xsl:text>
      </xsl:for-each>
      <xsl:text>        private bool _contentLoaded;&#10;&#10;        public void InitializeComponent()&#10;        {&#10;            if (_contentLoaded) return;&#10;            _contentLoaded = true;&#10;</xsl:text>
      <xsl:text>            System.Windows.Application.LoadComponent(this, new System.Uri("</xsl:text><xsl:value-of select="$uri"/><xsl:text>", System.UriKind.Relative));&#10;</xsl:text>
      <xsl:for-each select="$named">
        <xsl:text>            this.</xsl:text><xsl:value-of select="@x:Name"/><xsl:text> = (</xsl:text><xsl:call-template name="type"/><xsl:text>)this.FindName("</xsl:text><xsl:value-of select="@x:Name"/><xsl:text>");&#10;</xsl:text>
      </xsl:for-each>
      <xsl:text>        }&#10;    }&#10;}&#10;</xsl:text>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
